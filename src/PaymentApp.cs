/*
 * Payment apps whose text forms the PAYMENT_APP_ID member of request JSON.
 */
namespace n5coredll
{
	public enum PaymentApp
	{
		CC = 0,
		QRC = 1,
		CPN = 2,
		AMEX = 3,
		DC = 4,
		FPS = 5,
		EPS = 6,
		OPS = 7,
		NONE = 8
	}
}
