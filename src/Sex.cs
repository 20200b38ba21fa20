/*
 * Names sex values with fixed codes; an unset value reads as None.
 */
namespace PosServer
{
	public enum Sex 
	{
		None = 0, Male = 1, Female = 2	
	}
}
