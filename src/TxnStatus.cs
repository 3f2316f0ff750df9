/*
 * Five transaction status values; an unset TxnStatus reads Approved (0).
 */
namespace n5coredll
{
	public enum TxnStatus
	{
		Approved = 0,
		Confirming = 1,
		Voided = 2,
		Settled = 3,
		Failed = 4
	}
}
