/*
 * Names the TLockInt values SalesNo and LoadId; zero maps to None.
 */
namespace PosServer
{
	public enum TLockInt 
	{
		None = 0, SalesNo = 1, LoadId = 2	
	}
}
