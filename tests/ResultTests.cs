/*
 * Exercises the static parsers and request builders of the result classes, and two Util
 * conversions, with fixed strings and exact expected values. One shared reply feeds every parser,
 * and further facts probe separators inside values, empty and non-object input, and status and
 * type codes. Three facts are also called as plain methods by the culture test, so they must keep
 * taking no parameters.
 */
using System.Globalization;
using n5coredll;
using Xunit;

/// <summary>
/// The parts that need no terminal: the reply parsers, the request builders a caller sends
/// itself, and Util's conversions.
/// </summary>
public class ResultTests
{
    /// <summary>
    /// TXN_AMT is a bare JSON number while TIPS is a quoted string, so the parsers are checked on
    /// both forms of an amount; 12.50 and "1.00" both come back as decimals.
    /// </summary>
    private const string Reply = "{\"EVENT_NAME\":\"RETRIEVAL_RESP\",\"STATUS\":\"00\",\"TXN_ID\":\"T9\",\"TXN_TYPE\":\"REFUND\","
        + "\"TXN_STATUS\":\"S\",\"TXN_AMT\":12.50,\"TIPS\":\"1.00\",\"PAYMENT_TYPE\":\"MC-QR\",\"LOYALTY_TYPE\":\"BK\","
        + "\"TRACE_NO\":\"000042\",\"HOST_REF\":\"H42\",\"AUTH_CODE\":\"AC1\",\"MID\":\"M1\",\"TID\":\"D1\",\"TENDER\":\"6\"}";

    [Fact]
    public void ParsersReadTheFieldsOfAReply()
    {
        // Every parser is given this RETRIEVAL_RESP text and still fills its fields, so none of
        // them rejects a reply by its EVENT_NAME.
        SaleResult sale = SaleResult.toSaleResultFromJsonMsg(Reply);
        Assert.Equal("00", sale.Status);
        Assert.Equal("T9", sale.EcrRefTxnId);
        Assert.Equal(12.50m, sale.TxnAmt);
        Assert.Equal(1.00m, sale.TipAmt);
        // The text MC-QR, with a hyphen, is read as PaymentType.MC_QR.
        Assert.Equal(PaymentType.MC_QR, sale.PaymentType);
        Assert.Equal(LoyaltyType.BK, sale.LoyaltyType);
        Assert.Equal("M1", sale.getMid());

        RefundResult refund = RefundResult.toRefundResultFromJsonMsg(Reply);
        Assert.Equal("T9", refund.EcrRefTxnId);
        Assert.Equal(12.50m, refund.TxnAmt);
        Assert.Equal("H42", refund.HostRef);
        Assert.Equal("D1", refund.Tid);

        VoidResult voided = VoidResult.toVoidResultFromJsonMsg(Reply);
        Assert.Equal("00", voided.Status);
        Assert.Equal("H42", voided.HostRef);
        Assert.Equal(PaymentType.MC_QR, voided.PaymentType);

        // TXN_STATUS S reads as Settled and TXN_TYPE REFUND as TxnType.REFUND, while EventName
        // keeps its _RESP suffix.
        RetrievalResult retrieval = RetrievalResult.toRetrievalResultFromJsonMsg(Reply);
        Assert.Equal("RETRIEVAL_RESP", retrieval.EventName);
        Assert.Equal(TxnType.REFUND, retrieval.TxnType);
        Assert.Equal(TxnStatus.Settled, retrieval.TxnStatus);
        Assert.Equal("6", retrieval.Tender);
        Assert.Equal(1.00m, retrieval.TipAmt);

        Assert.Equal("00", RequestResult.toReqResultFromJsonMsg(Reply).Status);

        // TraceNo stays a string, so the leading zeros of 000042 survive.
        InstllResult instl = InstllResult.toInstllResultFromJsonMsg(Reply);
        Assert.Equal(12.50m, instl.TxnAmt);
        Assert.Equal("000042", instl.TraceNo);
        Assert.Equal("AC1", instl.AuthCode);
    }

    [Fact]
    public void ParsersKeepCommasAndColonsInsideValuesAndSkipEmptyPieces()
    {
        // The value 12:30:45 holds colons, H,1 holds a comma, and a stray comma comes before the
        // closing brace; every parser must keep both values whole and ignore the empty piece left
        // by that comma rather than fail.
        string reply = "{\"STATUS\":\"00\",\"TXN_TIME\":\"12:30:45\",\"HOST_REF\":\"H,1\",}";
        SaleResult sale = SaleResult.toSaleResultFromJsonMsg(reply);
        RefundResult refund = RefundResult.toRefundResultFromJsonMsg(reply);
        VoidResult voided = VoidResult.toVoidResultFromJsonMsg(reply);
        RetrievalResult retrieval = RetrievalResult.toRetrievalResultFromJsonMsg(reply);
        InstllResult instl = InstllResult.toInstllResultFromJsonMsg(reply);
        Assert.Equal(new[] { "12:30:45", "H,1" }, new[] { sale.TxnTime, sale.HostRef });
        Assert.Equal(new[] { "12:30:45", "H,1" }, new[] { refund.TxnTime, refund.HostRef });
        Assert.Equal(new[] { "12:30:45", "H,1" }, new[] { voided.TxnTime, voided.HostRef });
        Assert.Equal(new[] { "12:30:45", "H,1" }, new[] { retrieval.TxnTime, retrieval.HostRef });
        Assert.Equal(new[] { "12:30:45", "H,1" }, new[] { instl.TxnTime, instl.HostRef });
        Assert.Equal("00", RequestResult.toReqResultFromJsonMsg(reply).Status);

        // An empty object still yields a result whose Status is null, unlike the non-object text
        // in the theory below, which yields no result at all.
        Assert.Null(SaleResult.toSaleResultFromJsonMsg("{}").Status);
        Assert.Null(RefundResult.toRefundResultFromJsonMsg("{}").Status);
        Assert.Null(VoidResult.toVoidResultFromJsonMsg("{}").Status);
        Assert.Null(RetrievalResult.toRetrievalResultFromJsonMsg("{}").Status);
        Assert.Null(InstllResult.toInstllResultFromJsonMsg("{}").Status);
        Assert.Null(RequestResult.toReqResultFromJsonMsg("{}").Status);
    }

    [Fact]
    public void AmountsAreWrittenAndReadWithADotUnderACommaCulture()
    {
        // de-DE writes decimals with a comma; rerunning the three facts under it shows that
        // amounts are formatted and parsed with a dot whatever the current culture, and the
        // finally block restores the culture so later tests are unaffected.
        CultureInfo saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            ParsersReadTheFieldsOfAReply();
            EmptyAmountReadsAsZeroAndUnknownPaymentTypeAsNone();
            BuildersWriteTheRequests();
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    /// <summary>
    /// Both null and text without braces make every parser return null rather than an empty result.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("STATUS:00")]
    public void ParsersGiveNullForTextThatIsNotAJsonObject(string text)
    {
        Assert.Null(SaleResult.toSaleResultFromJsonMsg(text));
        Assert.Null(RefundResult.toRefundResultFromJsonMsg(text));
        Assert.Null(VoidResult.toVoidResultFromJsonMsg(text));
        Assert.Null(RetrievalResult.toRetrievalResultFromJsonMsg(text));
        Assert.Null(RequestResult.toReqResultFromJsonMsg(text));
        Assert.Null(InstllResult.toInstllResultFromJsonMsg(text));
    }

    [Fact]
    public void EmptyAmountReadsAsZeroAndUnknownPaymentTypeAsNone()
    {
        // An empty TXN_AMT string reads as 0 instead of throwing, and the unknown code XX reads as
        // PaymentType.NONE; for VoidResult only the payment type is checked.
        string reply = "{\"TXN_AMT\":\"\",\"PAYMENT_TYPE\":\"XX\"}";
        SaleResult sale = SaleResult.toSaleResultFromJsonMsg(reply);
        RefundResult refund = RefundResult.toRefundResultFromJsonMsg(reply);
        RetrievalResult retrieval = RetrievalResult.toRetrievalResultFromJsonMsg(reply);
        InstllResult instl = InstllResult.toInstllResultFromJsonMsg(reply);
        Assert.Equal(0m, sale.TxnAmt);
        Assert.Equal(0m, refund.TxnAmt);
        Assert.Equal(0m, retrieval.TxnAmt);
        Assert.Equal(0m, instl.TxnAmt);
        Assert.Equal(PaymentType.NONE, sale.PaymentType);
        Assert.Equal(PaymentType.NONE, refund.PaymentType);
        Assert.Equal(PaymentType.NONE, retrieval.PaymentType);
        Assert.Equal(PaymentType.NONE, instl.PaymentType);
        Assert.Equal(PaymentType.NONE, VoidResult.toVoidResultFromJsonMsg(reply).PaymentType);
    }

    /// <summary>
    /// P reads as Confirming and X as Failed, while TXN_TYPE VOID is not a transaction type to this
    /// parser and gives TxnType.NONE.
    /// </summary>
    [Theory]
    [InlineData("A", TxnStatus.Approved, "SALE", TxnType.SALE)]
    [InlineData("P", TxnStatus.Confirming, "REFUND", TxnType.REFUND)]
    [InlineData("V", TxnStatus.Voided, "VOID", TxnType.NONE)]
    [InlineData("S", TxnStatus.Settled, "SALE", TxnType.SALE)]
    [InlineData("X", TxnStatus.Failed, "SALE", TxnType.SALE)]
    public void RetrievalReadsTheTransactionStatusAndType(string statusCode, TxnStatus status, string typeCode, TxnType type)
    {
        RetrievalResult retrieval = RetrievalResult.toRetrievalResultFromJsonMsg(
            "{\"TXN_STATUS\":\"" + statusCode + "\",\"TXN_TYPE\":\"" + typeCode + "\"}");
        Assert.Equal(status, retrieval.TxnStatus);
        Assert.Equal(type, retrieval.TxnType);
    }

    [Fact]
    public void BuildersWriteTheRequests()
    {
        // Builders write fields in a fixed order, with amounts as bare numbers and string values
        // quoted, so the quote inside Q"1 is escaped.
        Assert.Equal("{\"EVENT_NAME\":\"SALE\",\"PAYMENT_APP_ID\":\"QRC\",\"TXN_ID\":\"S1\",\"TIPS\":0.50,\"TXN_AMT\":8.25,\"QRC_VALUE\":\"Q\\\"1\"}",
            SaleResult.toJsonForSale("S1", 8.25m, 0.50m, PaymentApp.QRC, "Q\"1"));
        Assert.Equal("{\"EVENT_NAME\":\"PREAUTH\",\"PAYMENT_APP_ID\":\"CC\",\"TXN_ID\":\"T1\",\"TXN_AMT\":5.00,\"PAN\":\"4111111111111111\",\"EXPIRY_DATE\":\"2612\"}",
            SaleResult.toJsonForPreauth("T1", 5.00m, PaymentApp.CC, "4111111111111111", "2612"));
        Assert.Equal("{\"EVENT_NAME\":\"OFFLINE\",\"PAYMENT_APP_ID\":\"AE\",\"TXN_ID\":\"T2\",\"TXN_AMT\":7.25,\"AUTH_CODE\":\"A1B2C3\",\"PAN\":\"371449635398431\",\"EXPIRY_DATE\":\"2701\"}",
            SaleResult.toJsonForOffline("T2", 7.25m, PaymentApp.AMEX, "A1B2C3", "371449635398431", "2701"));
        // Amounts keep the scale of the decimal passed in: 110m is written as 110 and 0m as 0,
        // with no decimal places added, while 5.00m above stays 5.00.
        Assert.Equal("{\"EVENT_NAME\":\"ADJUST\",\"PAYMENT_APP_ID\":\"CC\",\"TXN_ID\":\"T3\",\"TOTAL_TXN_AMT\":110,\"TOTAL_FOREIGN_AMT\":0}",
            SaleResult.toJsonForAdjust("T3", 110m, 0m, PaymentApp.CC));

        // TENDER appears only when given: with an empty tender the next call omits it, while
        // QRC_VALUE is written even when empty.
        Assert.Equal("{\"EVENT_NAME\":\"INSTL\",\"PAYMENT_APP_ID\":\"CC\",\"TENDER\":\"6\",\"TXN_ID\":\"I1\",\"QRC_VALUE\":\"Q\\\"1\",\"TXN_AMT\":30.00}",
            InstllResult.toJsonForInstl("I1", 30.00m, "6", PaymentApp.CC, "Q\"1"));
        Assert.Equal("{\"EVENT_NAME\":\"INSTL\",\"PAYMENT_APP_ID\":\"QRC\",\"TXN_ID\":\"I1\",\"QRC_VALUE\":\"\",\"TXN_AMT\":30.00}",
            InstllResult.toJsonForInstl("I1", 30.00m, "", PaymentApp.QRC, ""));
        // A null transaction id gives null instead of a request.
        Assert.Null(InstllResult.toJsonForInstl(null, 30.00m, "6", PaymentApp.CC, ""));

        // The refund builder makes its own 32-digit transaction id and keeps it, so getCurTxnId
        // must be read after the call to match the TXN_ID in the JSON it returned.
        string refund = RefundResult.toJsonForRefund(4.00m, PaymentApp.CC, "Q");
        Assert.Matches("^[0-9]{32}$", RefundResult.getCurTxnId());
        Assert.Equal("{\"EVENT_NAME\":\"REFUND\",\"PAYMENT_APP_ID\":\"CC\",\"TXN_ID\":\"" + RefundResult.getCurTxnId()
            + "\",\"QRC_VALUE\":\"Q\",\"TXN_AMT\":4.00}", refund);

        Assert.Equal("{\"EVENT_NAME\":\"SCAN\"}", RequestResult.toJsonForScan());
        Assert.Equal("{\"EVENT_NAME\":\"READ_CARD\"}", RequestResult.toJsonForReadCardNFC());
        Assert.Equal("{\"EVENT_NAME\":\"ADD_POINT\",\"TXN_ID\":\"P1\",\"TXN_AMT\":12.50}", RequestResult.toJsonForAddPoint("P1", 12.50m));
        Assert.Equal("{\"EVENT_NAME\":\"CREATE_ORDER\",\"TXN_ID\":\"O1\",\"TXN_AMT\":9.90,\"PAYMENT_TYPE\":\"ALP\",\"PAYMENT_APP_ID\":\"QRC\"}",
            RequestResult.toJsonForCreateOrder("O1", 9.90m, "ALP"));
        Assert.Equal("{\"EVENT_NAME\":\"HEALTH_CHECK\"}", RequestResult.toJsonHealthCheck());
        Assert.Equal("{\"EVENT_NAME\":\"PARAM\",\"PAYMENT_APP_ID\":\"CC\"}", RequestResult.toJsonParam());
    }

    [Fact]
    public void UtilConvertsBcdAndHex()
    {
        // bcd2Str writes each byte as its two digits, so 0x01 0x23 gives 0123; desToHex writes
        // uppercase hex, 0x0A 0xFF giving 0AFF.
        Assert.Equal("0123", Util.bcd2Str(new byte[] { 0x01, 0x23 }));
        Assert.Equal("0AFF", Util.desToHex(new byte[] { 0x0A, 0xFF }));
    }
}
