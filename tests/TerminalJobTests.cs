/*
 * Runs each request of N5Core end to end and checks the JSON replies, either by reading single
 * fields or by parsing them into result types. All tests share one initialised core and one
 * terminal through the "terminal" collection, so they run one after another and see state left by
 * earlier tests. That is why the settlement test measures its totals against enquiries taken
 * before its own transactions. Many tests chain calls: a sale supplies the id, date or host
 * reference that a later retrieval, refund, void or reprint must find.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using n5coredll;
using Xunit;

/// <summary>
/// One test per job of N5Core, against the terminal stand-in on the virtual cable.
/// </summary>
[Collection("terminal")]
public class TerminalJobTests
{
    private readonly TerminalFixture fixture;
    /// <summary>
    /// The shared instance, initialised once by the fixture, which reports the result in
    /// InitResult; tests needing an uninitialised core construct their own.
    /// </summary>
    private readonly N5Core core = N5Core.getInstance();

    public TerminalJobTests(TerminalFixture fixture)
    {
        this.fixture = fixture;
    }

    /// <summary>
    /// Reads only the status code, by parsing the whole reply through RequestResult.
    /// </summary>
    private static string status(string json) => RequestResult.toReqResultFromJsonMsg(json).Status;

    /// <summary>
    /// GetProperty throws when the field is absent, so a missing field fails the test with an
    /// exception rather than an assertion.
    /// </summary>
    private static string field(string json, string name) => JsonDocument.Parse(json).RootElement.GetProperty(name).GetString();

    /// <summary>
    /// Amounts come back as strings; invariant parsing reads "10.00" as 10.00 whatever the current
    /// culture is.
    /// </summary>
    private static decimal number(string json, string name) => decimal.Parse(field(json, name), CultureInfo.InvariantCulture);

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, so every call yields a fresh transaction id.
    /// </summary>
    private static string newId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Sale with tip "0", payment type "CC" and empty trailing arguments; txnId may be null to let
    /// the core pick an id.
    /// </summary>
    private SaleResult sale(string txnId, string amount) =>
        SaleResult.toSaleResultFromJsonMsg(core.requestSale(txnId, amount, "0", "CC", "", ""));

    [Fact]
    public void InitOpensTheCableAndFailsOnAMissingPort()
    {
        Assert.Equal(0, fixture.InitResult);
        // A fresh core pointed at a device path that does not exist must report -1, against the 0
        // the fixture got.
        Assert.Equal(-1, new N5Core().initN5Core("/nonexistent/n5-ecr", "", "", "", "", ""));
    }

    [Fact]
    public void LinkTestIsAnswered()
    {
        string reply = core.sendLinkTestRequest("");
        Assert.Equal("ECHO_RESP", field(reply, "EVENT_NAME"));
        Assert.Equal("00", status(reply));
    }

    [Fact]
    public void AbortIsAnswered()
    {
        string reply = core.sendAbortRequest();
        Assert.Equal("ABORT_RESP", field(reply, "EVENT_NAME"));
        Assert.Equal("00", status(reply));
    }

    [Fact]
    public void DeviceInfoNamesTheTerminal()
    {
        string reply = core.requestGetInfo("");
        Assert.Equal("GETDEVICEINFO_RESP", field(reply, "EVENT_NAME"));
        Assert.Equal("00", status(reply));
        Assert.NotEmpty(field(reply, "SERIAL_NO"));
        Assert.NotEmpty(field(reply, "TID"));
    }

    [Fact]
    public void SaleWithAnIdIsApproved()
    {
        string id = newId();
        // Arguments are id, amount, tip and payment type; the reply echoes the id, and "CC" comes
        // back as PaymentType.VC.
        SaleResult result = SaleResult.toSaleResultFromJsonMsg(core.requestSale(id, "12.50", "1.00", "CC", "", ""));
        Assert.Equal("00", result.Status);
        Assert.Equal(id, result.EcrRefTxnId);
        Assert.Equal(12.50m, result.TxnAmt);
        Assert.Equal(1.00m, result.TipAmt);
        Assert.Equal(PaymentType.VC, result.PaymentType);
        Assert.NotEmpty(result.TraceNo);
        // The QRC sale carries a value with an embedded double quote, which must not stop the
        // request from being approved.
        Assert.Equal("00", SaleResult.toSaleResultFromJsonMsg(core.requestSale(newId(), "2.00", "0", "QRC", "Q\"1", "")).Status);
    }

    [Fact]
    public void SaleAndRefundUnderACommaCultureTakeAndReadDottedAmounts()
    {
        CultureInfo saved = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, so this checks that dotted amounts are still sent
        // and read correctly; the finally block restores the culture for later tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            string id = newId();
            SaleResult result = SaleResult.toSaleResultFromJsonMsg(core.requestSale(id, "12.50", "1.00", "CC", "", ""));
            Assert.Equal(12.50m, result.TxnAmt);
            Assert.Equal(1.00m, result.TipAmt);
            Assert.Equal(12.50m, RetrievalResult.toRetrievalResultFromJsonMsg(core.requestRetrieval(id, "")).TxnAmt);
            // A refund takes no id of its own here but names the original sale by its TxnDate and
            // HostRef.
            RefundResult refund = RefundResult.toRefundResultFromJsonMsg(
                core.requestRefund(null, "2.00", "CC", "", result.TxnDate, result.HostRef, ""));
            Assert.Equal(2.00m, refund.TxnAmt);
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public void SaleWithoutAnIdGetsA32DigitIdThatRetrievalFinds()
    {
        SaleResult result = sale(null, "3.00");
        // A generated id is 32 decimal digits, unlike the hex ids from newId.
        Assert.Matches("^[0-9]{32}$", result.EcrRefTxnId);
        RetrievalResult found = RetrievalResult.toRetrievalResultFromJsonMsg(core.requestRetrieval(result.EcrRefTxnId, ""));
        Assert.Equal("00", found.Status);
        Assert.Equal(TxnType.SALE, found.TxnType);
        Assert.Equal(TxnStatus.Approved, found.TxnStatus);
        Assert.Equal(3.00m, found.TxnAmt);
    }

    [Fact]
    public void RefundNeedsTheHostRefOfASale()
    {
        SaleResult original = sale(newId(), "8.00");
        RefundResult refund = RefundResult.toRefundResultFromJsonMsg(
            core.requestRefund(null, "2.00", "CC", "", original.TxnDate, original.HostRef, ""));
        Assert.Equal("00", refund.Status);
        Assert.Equal(2.00m, refund.TxnAmt);
        // A host reference that matches no sale is refused with "13".
        Assert.Equal("13", status(core.requestRefund(null, "2.00", "CC", "", original.TxnDate, "000000000000", "")));
    }

    [Fact]
    public void VoidMarksTheSaleVoided()
    {
        string id = newId();
        sale(id, "5.00");
        VoidResult voided = VoidResult.toVoidResultFromJsonMsg(core.requestVoid(id, "", ""));
        Assert.Equal("00", voided.Status);
        Assert.Equal(id, voided.EcrRefTxnId);
        Assert.Equal(TxnStatus.Voided, RetrievalResult.toRetrievalResultFromJsonMsg(core.requestRetrieval(id, "")).TxnStatus);
        // Voiding an id that was never sold also gives "13".
        Assert.Equal("13", status(core.requestVoid(newId(), "", "")));
    }

    [Fact]
    public void RetrievalOfAnUnknownIdGives13()
    {
        string id = newId();
        RetrievalResult found = RetrievalResult.toRetrievalResultFromJsonMsg(core.requestRetrieval(id, ""));
        Assert.Equal("13", found.Status);
        Assert.Equal(id, found.EcrRefTxnId);
    }

    [Fact]
    public void SettlementCountsTheBatchAndTheEnquiriesFindIt()
    {
        // Dates use yyyyMMdd; the summary period is a one-day range written "today-today".
        string today = DateTime.Now.ToString("yyyyMMdd");
        string period = today + "-" + today;
        // Settling first closes whatever earlier tests left in the open batch, so the next
        // settlement counts exactly this test's one sale and one refund.
        core.sendSettlementtRequest("");
        // Enquiry totals are cumulative over the day, so they are captured now and compared as
        // differences afterwards.
        string summaryBefore = core.sendSummaryEnquiryRequest(period, "");
        string batchesBefore = core.sendBatchEnquiryRequest(today, "");

        SaleResult original = sale(newId(), "10.00");
        core.requestRefund(null, "4.00", "CC", "", original.TxnDate, original.HostRef, "");
        string settle = core.sendSettlementtRequest("");
        Assert.Equal("00", status(settle));
        Assert.Equal(today, field(settle, "SETTLE_DATE"));
        Assert.Equal(1m, number(settle, "SALE_COUNT"));
        Assert.Equal(10.00m, number(settle, "SALE_TOTAL"));
        Assert.Equal(1m, number(settle, "REFUND_COUNT"));
        Assert.Equal(4.00m, number(settle, "REFUND_TOTAL"));

        string enquiry = core.sendSettleEnquiryRequest(field(settle, "BATCH_NO"), "");
        // The settle enquiry must return the settlement reply byte for byte, apart from the event
        // name.
        Assert.Equal(settle.Replace("SETTLE_RESP", "SETTLE_ENQUIRY_RESP"), enquiry);

        string batches = core.sendBatchEnquiryRequest(today, "");
        Assert.Equal("00", status(batches));
        // The second settlement adds one batch for today; for example, 3 batches before means 4
        // after.
        Assert.Equal(number(batchesBefore, "BATCH_COUNT") + 1, number(batches, "BATCH_COUNT"));
        Assert.Equal(number(batchesBefore, "SALE_TOTAL") + 10.00m, number(batches, "SALE_TOTAL"));

        string summary = core.sendSummaryEnquiryRequest(period, "");
        Assert.Equal("00", status(summary));
        Assert.Equal(number(summaryBefore, "SALE_COUNT") + 1, number(summary, "SALE_COUNT"));
        Assert.Equal(number(summaryBefore, "REFUND_TOTAL") + 4.00m, number(summary, "REFUND_TOTAL"));
    }

    [Fact]
    public void ReprintFindsRecordedSalesOnly()
    {
        string id = newId();
        sale(id, "6.00");
        string reply = core.sendReprintRequest(id, "");
        Assert.Equal("PRINT_RESP", field(reply, "EVENT_NAME"));
        Assert.Equal("00", status(reply));
        Assert.Equal("13", status(core.sendReprintRequest(newId(), "")));
    }

    [Fact]
    public void UpdateIsFoundInstalledAndThenGone()
    {
        string check = core.checkUpdate("");
        Assert.Equal("Y", field(check, "UPDATE"));
        // The pending update must report the version the fixture has queued.
        Assert.Equal(TerminalFixture.PendingVersion, field(check, "NEW_VERSION"));
        Assert.Equal("00", status(core.executeUpdate("")));
        // After installing, device info shows the new version and a second check finds nothing
        // pending.
        Assert.Equal(TerminalFixture.PendingVersion, field(core.requestGetInfo(""), "APP_VERSION"));
        Assert.Equal("N", field(core.checkUpdate(""), "UPDATE"));
        // Executing with nothing pending gives "10".
        Assert.Equal("10", status(core.executeUpdate("")));
    }

    [Fact]
    public async Task RequestWhileAnotherHoldsThePortIsBusy()
    {
        // The sale runs on another thread and holds the port; the 100 ms sleep lets it start
        // before the link test is sent.
        Task<string> running = Task.Run(() => core.requestSale(newId(), "1.00", "0", "CC", "", ""));
        Thread.Sleep(100);
        // A request made while the port is held is answered "98" at once, and the running sale
        // still completes with "00".
        Assert.Equal("98", status(core.sendLinkTestRequest("")));
        Assert.Equal("00", status(await running));
    }

    [Fact]
    public void BadParametersGive100()
    {
        // Zero amount, negative tip, negative refund amount, blank id and empty id are each
        // rejected with "100" before anything is sent.
        Assert.Equal("100", status(core.requestSale(newId(), "0", "0", "CC", "", "")));
        Assert.Equal("100", status(core.requestSale(newId(), "1.00", "-0.01", "CC", "", "")));
        Assert.Equal("100", status(core.requestRefund(newId(), "-1", "CC", "", "", "", "")));
        Assert.Equal("100", status(core.requestVoid(" ", "", "")));
        Assert.Equal("100", status(core.requestRetrieval("", "")));
        // Rejected requests leave the core usable, as the link test still succeeds.
        Assert.Equal("00", status(core.sendLinkTestRequest("")));
    }

    [Fact]
    public void UninitialisedCoreGives102()
    {
        // Without initN5Core, every request reports "102".
        N5Core uninitialised = new N5Core();
        Assert.Equal("102", status(uninitialised.requestVoid(newId(), "", "")));
        Assert.Equal("102", status(uninitialised.requestRetrieval(newId(), "")));
        Assert.Equal("102", status(uninitialised.sendSettlementtRequest("")));
    }
}
