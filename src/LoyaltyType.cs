/*
 * Loyalty kinds a SaleResult keeps; its unset default is UP (0), not NONE.
 */
namespace n5coredll
{
	public  enum LoyaltyType
	{
		UP = 0,
		MT = 1,
		BK = 2,
		LM = 3,
		NONE = 4
	}
}
