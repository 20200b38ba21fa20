/*
 * Names the sales types Cash, Charge and EWallet; zero means None.
 */
namespace PosServer
{
	public enum SalesType 
	{
		None = 0, Cash = 1, Charge = 2, EWallet = 3	
	}
}
