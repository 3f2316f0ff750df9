/*
 * Payment kinds mapped from the PAYMENT_TYPE key; an unset field reads VC (0).
 */
namespace n5coredll
{
	public enum PaymentType
	{
		VC = 0,
		VC_QR = 1,
		MC = 2,
		MC_QR = 3,
		JCB = 4,
		JCB_QR = 5,
		UP = 6,
		UP_QR = 7,
		AE = 8,
		DC = 9,
		ALP = 10,
		WCP = 11,
		NONE = 12
	}
}
