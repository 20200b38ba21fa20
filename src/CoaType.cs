/*
 * Names five CoaType categories plus None, each with a fixed integer code.
 */
namespace PosServer
{
	public enum CoaType 
	{
		None = 0, Asset = 1, Liability = 2, Capital = 3, Income = 4, Expense = 5	
	}
}
