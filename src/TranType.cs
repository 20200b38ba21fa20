/*
 * Names ten transaction types with explicit integer codes; zero means None.
 */
namespace PosServer
{
	public enum TranType 
	{
		None = 0, Request = 1, StockIn = 2, StockOut = 3, StockAdj = 4, Sales = 5, EWalletLoad = 6,
		EWalletCharge = 7, EWalletAdj = 8, Refund = 9, ServiceSales = 10	
	}
}
