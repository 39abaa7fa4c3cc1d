/*
 * Names the privileges that Users stores for each private id.
 */
namespace ADCHNET
{
	public enum PrivilegeTypeCode
	{
		Connect   = 0,
		Chat      = 1, 
		Kick	  = 2,
		Ban	  	  = 3,
		User	  = 4,
		Grant	  = 5,
		Operator  = 6
	}

}
