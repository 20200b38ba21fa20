/*
 * Names the UserSql values Admin, Teller and Idle; zero means None.
 */
namespace PosServer
{
	public enum UserSql 
	{
		None = 0, Admin = 1, Teller = 2, Idle = 3	
	}
}
