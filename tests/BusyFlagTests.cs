/*
 * Checks that a sale or refund whose amount is not a number throws FormatException, and that a
 * following well-formed call on the same N5Core still returns a reply carrying STATUS 102.
 */
using System;
using n5coredll;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BusyFlagTests
{
    [Fact]
    public void BadAmountDoesNotLeaveCoreBusy()
    {
        N5Core core = new N5Core();
        Assert.Throws<FormatException>(() => core.requestSale(null, "abc", "0", "CC", "", ""));
        Assert.Contains("\"STATUS\":\"102\"", core.requestSale(null, "1.00", "0", "CC", "", ""));
        Assert.Throws<FormatException>(() => core.requestRefund(null, "abc", "CC", "", "", "", ""));
        Assert.Contains("\"STATUS\":\"102\"", core.requestRefund(null, "1.00", "CC", "", "", "", ""));
    }
}
