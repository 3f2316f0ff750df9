/*
 * Transaction kinds plus NONE; an unset TxnType reads SALE (0).
 */
namespace n5coredll
{
	public  enum TxnType
	{
		SALE = 0,
		REFUND = 1,
		NONE = 2
	}
}
