/*
 * Names date range periods from Daily to Yearly, plus Custom and None.
 */
namespace PosServer
{
	public enum DateRange 
	{
		None = 0, Daily = 1, Weekly = 2, SemiMonthly = 3, Monthly = 4, Quarterly = 5, SemiAnnually = 6, Yearly = 7,
		Custom = 8
	}
}
