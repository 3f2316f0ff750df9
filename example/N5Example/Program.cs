// Plays the point-of-sale program's part: a sale, its lookup, its void and a settlement.
// dotnet run --project example/N5Example -- /tmp/n5-ecr
using System;
using n5coredll;

public class Program
{
    public static void Main(string[] args)
    {
        N5Core core = N5Core.getInstance();
        // Opens the core on the serial port named by the first argument, which must be given, with
        // the other settings passed as strings; its result is printed before any request is made.
        Console.WriteLine("initN5Core: " + core.initN5Core(args[0], "9600", "8", "One", "None", ""));

        string saleJson = core.requestSale(null, "12.50", "1.00", "CC", "", "");
        SaleResult sale = SaleResult.toSaleResultFromJsonMsg(saleJson);
        Console.WriteLine("Sale: " + saleJson);
        Console.WriteLine("Sale Status " + sale.Status + ", EcrRefTxnId " + sale.EcrRefTxnId
            + ", TxnAmt " + sale.TxnAmt + ", TraceNo " + sale.TraceNo);

        // The sale reply's EcrRefTxnId is the key for both the retrieval and the void, so these
        // calls only work after the sale reply has been parsed.
        string retrievalJson = core.requestRetrieval(sale.EcrRefTxnId, "");
        Console.WriteLine("Retrieval: " + retrievalJson);
        Console.WriteLine("Retrieval TxnStatus " + RetrievalResult.toRetrievalResultFromJsonMsg(retrievalJson).TxnStatus);

        string voidJson = core.requestVoid(sale.EcrRefTxnId, "", "");
        Console.WriteLine("Void: " + voidJson);
        Console.WriteLine("Void Status " + VoidResult.toVoidResultFromJsonMsg(voidJson).Status);

        Console.WriteLine("Settlement: " + core.sendSettlementtRequest(""));
    }
}
