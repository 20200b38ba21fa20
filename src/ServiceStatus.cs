/*
 * Orders service states Open, Preparing, Ready, Done by ascending code values.
 */
namespace PosServer
{
	public enum ServiceStatus 
	{
		None = 0, Open = 1, Preparing = 2, Ready = 3, Done = 4	
	}
}
