/*
 * Names civil statuses with fixed codes 0 to 8; None is the default.
 */
namespace PosServer
{
	public enum CivilStatus 
	{
		None = 0, Single = 1, Married = 2, Widow = 3, Divorced = 4, Annulled = 5, Religious = 6, LegallySeparated = 7,
		   Separated = 8	
	}
}
