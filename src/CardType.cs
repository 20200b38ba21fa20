/*
 * Names ten card kinds plus None, each with an explicit integer code.
 */
namespace PosServer
{
	public enum CardType 
	{
		None = 0, Student = 1, Guardian = 2, Customer = 3, Tenant = 4, Supplier = 5, Instructor = 6, Employee = 7,
		Security = 8, Management = 9, Visitor = 10	
	}
}
