/*
 * Names twelve UserActForm targets with explicit integer codes; zero means None.
 */
namespace PosServer
{
	public enum UserActForm 
	{
		None = 0, Users = 1, UserLevel = 2, Branch = 3, Station = 4, Class = 5, Item = 6, Supplier = 7, ClassDet = 8,
		Favorites = 9, Rates = 10, Charge = 11, EWalletAdj = 12	
	}
}
