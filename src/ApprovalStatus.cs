/*
 * Names approval states as fixed integers; None is zero, the default value.
 */
namespace PosServer
{
	public enum ApprovalStatus 
	{
		None = 0, Approved = 1, Disapproved = 2, Pending = 3
	}
}
