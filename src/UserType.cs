/*
 * Names user types Master, Admin and Teller; the default zero is None.
 */
namespace PosServer
{
	public enum UserType 
	{
		None = 0, Master = 1, Admin = 2, Teller = 3	
	}
}
