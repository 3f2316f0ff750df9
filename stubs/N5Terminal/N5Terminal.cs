// Stand-in for the N5 payment terminal, for development and tests; it is not part of the library.
// It opens the terminal end of a serial cable and answers the framed JSON requests of N5Core from
// what it has been sent, keeping its transactions and batches in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace n5terminal
{
    /// <summary>
    /// The terminal's side of the line. A frame is STX, the body length as four decimal digits in
    /// two BCD bytes, the JSON body, ETX and an LRC (XOR of the length bytes, body and ETX). Each
    /// frame is answered by ACK or NAK.
    /// </summary>
    public class N5Terminal
    {
        private static byte STX = 0x02;
        private static byte ETX = 0x03;
        private static byte ACK = 0x06;
        private static byte NAK = 0x15;

        private static string STATUS_SUCC = "00";
        private static string STATUS_REFUSED = "10";
        private static string STATUS_NO_TXN = "13";

        private static string SERIAL_NO = "N5T000000001";
        private static string MID = "000000000000001";
        private static string TID = "00000001";
        /// <summary>
        /// The card used when a request names none.
        /// </summary>
        private static string TEST_PAN = "4761340000000019";

        private SerialPort serialPort;

        /// <summary>
        /// The last reply frame, kept until the ECR ACKs it; a NAK sends it again, at most 3 times.
        /// </summary>
        private byte[] lastReply;
        private int resendTime = 0;

        private string appVersion = "1.0.0";
        private string pendingVersion = null;
        private int traceNo = 0;
        private int batchNo = 1;
        private Random random = new Random();
        private Dictionary<string, Txn> txns = new Dictionary<string, Txn>();
        private Dictionary<int, Totals> batches = new Dictionary<int, Totals>();

        /// <summary>
        /// N5Terminal PORT [--update-to VERSION]
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length != 1 && !(args.Length == 3 && args[1] == "--update-to"))
            {
                Console.WriteLine("usage: N5Terminal PORT [--update-to VERSION]");
                Environment.Exit(2);
            }
            N5Terminal terminal = new N5Terminal();
            if (args.Length == 3)
                terminal.pendingVersion = args[2];
            terminal.run(args[0]);
        }

        private void run(string portName)
        {
            serialPort = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
            serialPort.Open();
            Console.WriteLine("N5 terminal stand-in ready on " + portName);
            while (true)
            {
                int b = serialPort.ReadByte();
                if (b == STX)
                    onFrame();
                else if ((b == ACK || b == NAK) && lastReply != null)
                    onAckNak(b);
                // Any other byte outside a frame, and ACK or NAK with no reply pending, is ignored.
            }
        }

        private void onAckNak(int b)
        {
            if (b == ACK)
            {
                Console.WriteLine("ACK for the reply");
                lastReply = null;
            }
            else if (resendTime < 3)
            {
                resendTime++;
                Console.WriteLine("NAK, reply sent again (" + resendTime + ")");
                serialPort.Write(lastReply, 0, lastReply.Length);
            }
            else
            {
                Console.WriteLine("NAK, reply given up");
                lastReply = null;
            }
        }

        private void onFrame()
        {
            byte[] body = readFrame();
            if (body == null)
            {
                Console.WriteLine("Bad frame, NAK");
                serialPort.DiscardInBuffer();
                serialPort.Write(new byte[] { NAK }, 0, 1);
                return;
            }
            serialPort.Write(new byte[] { ACK }, 0, 1);
            string request = Encoding.UTF8.GetString(body);
            Console.WriteLine("Frame received: " + request);

            // N5Core drops whatever follows an ACK in the same read, so the reply waits a little.
            Thread.Sleep(200);
            string reply = handleRequest(request);
            lastReply = packMsg(reply);
            resendTime = 0;
            serialPort.Write(lastReply, 0, lastReply.Length);
            Console.WriteLine("Reply sent: " + reply);
        }

        /// <summary>
        /// Reads the rest of a frame after its STX. Returns the body, or null for a frame whose
        /// length, ETX or LRC is wrong, or that stops short for a second.
        /// </summary>
        private byte[] readFrame()
        {
            serialPort.ReadTimeout = 1000;
            try
            {
                byte[] lenArr = readBytes(2);
                int msgLen;
                string lenStr = lenArr[0].ToString("X2") + lenArr[1].ToString("X2");
                if (!int.TryParse(lenStr, NumberStyles.None, CultureInfo.InvariantCulture, out msgLen))
                    return null;

                // The body, ETX and LRC.
                byte[] rest = readBytes(msgLen + 2);
                byte lrc = (byte)(lenArr[0] ^ lenArr[1]);
                for (int i = 0; i <= msgLen; i++)
                    lrc ^= rest[i];
                if (rest[msgLen] != ETX || rest[msgLen + 1] != lrc)
                    return null;

                byte[] body = new byte[msgLen];
                Array.Copy(rest, body, msgLen);
                return body;
            }
            catch (TimeoutException)
            {
                return null;
            }
            finally
            {
                serialPort.ReadTimeout = SerialPort.InfiniteTimeout;
            }
        }

        private byte[] readBytes(int count)
        {
            byte[] buf = new byte[count];
            int read = 0;
            while (read < count)
                read += serialPort.Read(buf, read, count - read);
            return buf;
        }

        /// <summary>
        /// Builds STX, LEN(2, BCD), body, ETX, LRC, as N5Core's packReqMsg does.
        /// </summary>
        private static byte[] packMsg(string json)
        {
            byte[] bodyArr = Encoding.UTF8.GetBytes(json);
            string lenStr = bodyArr.Length.ToString().PadLeft(4, '0');
            byte[] msg = new byte[bodyArr.Length + 5];
            msg[0] = STX;
            msg[1] = (byte)(((lenStr[0] - '0') << 4) | (lenStr[1] - '0'));
            msg[2] = (byte)(((lenStr[2] - '0') << 4) | (lenStr[3] - '0'));
            Array.Copy(bodyArr, 0, msg, 3, bodyArr.Length);
            msg[msg.Length - 2] = ETX;
            byte lrc = 0;
            for (int i = 1; i < msg.Length - 1; i++)
                lrc ^= msg[i];
            msg[msg.Length - 1] = lrc;
            return msg;
        }

        private string handleRequest(string request)
        {
            string eventName = "";
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(request))
                {
                    JsonElement req = doc.RootElement;
                    eventName = getValue(req, "EVENT_NAME");
                    switch (eventName)
                    {
                        case "ECHO":
                        case "ABORT":
                            return reply(eventName, STATUS_SUCC);
                        case "SALE":
                        case "REFUND":
                            return doSaleOrRefund(eventName, req);
                        case "VOID":
                            return doVoid(getValue(req, "TXN_ID"));
                        case "RETRIEVAL":
                            return doRetrieval(getValue(req, "TXN_ID"));
                        case "SETTLE":
                            return doSettle();
                        case "SETTLE_ENQUIRY":
                            return doSettleEnquiry(getValue(req, "BATCH_ID"));
                        case "BATCH_ENQUIRY":
                            return doBatchEnquiry(getValue(req, "SETTLE_DATE"));
                        case "SUMMARY_ENQUIRY":
                            return doSummaryEnquiry(getValue(req, "TXN_DATE_START_TO_END"));
                        case "PRINT":
                            return doPrint(getValue(req, "TXN_ID"));
                        case "GETDEVICEINFO":
                            return reply(eventName, STATUS_SUCC, "SERIAL_NO", SERIAL_NO, "MID", MID, "TID", TID,
                                "APP_VERSION", appVersion);
                        case "CHECKUPDATE":
                            if (pendingVersion == null)
                                return reply(eventName, STATUS_SUCC, "UPDATE", "N");
                            return reply(eventName, STATUS_SUCC, "UPDATE", "Y", "NEW_VERSION", pendingVersion);
                        case "EXECUTEUPDATE":
                            if (pendingVersion == null)
                                return reply(eventName, STATUS_REFUSED);
                            appVersion = pendingVersion;
                            pendingVersion = null;
                            return reply(eventName, STATUS_SUCC, "APP_VERSION", appVersion);
                    }
                }
            }
            catch (Exception e)
            {
                // A request that is not JSON, or whose amount is not a number, is refused.
                Console.WriteLine("Request refused: " + e.Message);
            }
            return reply(eventName, STATUS_REFUSED);
        }

        private string doSaleOrRefund(string eventName, JsonElement req)
        {
            string txnId = getValue(req, "TXN_ID");
            if (txns.ContainsKey(txnId))
                return reply(eventName, STATUS_REFUSED, "TXN_ID", txnId);
            string hostRef = getValue(req, "HOST_REF");
            if (eventName == "REFUND" && hostRef != "" && !hasSale(hostRef))
                return reply(eventName, STATUS_NO_TXN, "TXN_ID", txnId);

            string pan = getValue(req, "PAN");
            if (pan == "")
                pan = TEST_PAN;
            string tips = getValue(req, "TIPS");
            DateTime now = DateTime.Now;
            traceNo++;

            Txn txn = new Txn();
            txn.txnId = txnId;
            txn.txnType = eventName;
            // Every sale or refund that gets past the checks above is approved at once. No card is
            // read and no host is asked, so this stub never declines a payment, unlike a real
            // terminal, which can.
            txn.txnStatus = "A";
            txn.txnAmt = decimal.Parse(getValue(req, "TXN_AMT"), CultureInfo.InvariantCulture);
            txn.tips = tips == "" ? 0 : decimal.Parse(tips, CultureInfo.InvariantCulture);
            txn.paymentType = getPaymentType(pan);
            txn.pan = pan.Substring(0, 6) + new string('*', pan.Length - 10) + pan.Substring(pan.Length - 4);
            txn.txnDate = now.ToString("yyyyMMdd");
            txn.txnTime = now.ToString("HHmmss");
            txn.traceNo = traceNo.ToString("D6");
            txn.hostRef = now.ToString("yyMMdd") + txn.traceNo;
            // The approval code here is a random six-digit number. On a real terminal it comes
            // from the card host along with the approval.
            txn.authCode = random.Next(1000000).ToString("D6");
            txn.batchNo = batchNo.ToString("D6");
            txns[txnId] = txn;
            return reply(eventName, STATUS_SUCC, txn.fields());
        }

        private bool hasSale(string hostRef)
        {
            foreach (Txn txn in txns.Values)
                if (txn.txnType == "SALE" && txn.hostRef == hostRef)
                    return true;
            return false;
        }

        /// <summary>
        /// The PAYMENT_TYPE codes that ObjectUtil.getPaymentType reads, by the card number's first
        /// digits.
        /// </summary>
        private static string getPaymentType(string pan)
        {
            if (pan.StartsWith("4"))
                return "VC";
            if (pan.StartsWith("34") || pan.StartsWith("37"))
                return "AE";
            if (pan.StartsWith("35"))
                return "JCB";
            if (pan.StartsWith("62"))
                return "UP";
            if (pan.StartsWith("30") || pan.StartsWith("36") || pan.StartsWith("38") || pan.StartsWith("39"))
                return "DC";
            if (pan.StartsWith("5") || pan.StartsWith("2"))
                return "MC";
            return "";
        }

        private string doVoid(string txnId)
        {
            Txn txn;
            if (!txns.TryGetValue(txnId, out txn))
                return reply("VOID", STATUS_NO_TXN, "TXN_ID", txnId);
            if (txn.txnStatus != "A")
                return reply("VOID", STATUS_REFUSED, "TXN_ID", txnId);
            txn.txnStatus = "V";
            return reply("VOID", STATUS_SUCC, "TXN_ID", txnId, "TXN_AMT", amount(txn.txnAmt),
                "TXN_DATE", txn.txnDate, "TXN_TIME", txn.txnTime, "HOST_REF", txn.hostRef,
                "PAYMENT_TYPE", txn.paymentType);
        }

        private string doRetrieval(string txnId)
        {
            Txn txn;
            if (!txns.TryGetValue(txnId, out txn))
                return reply("RETRIEVAL", STATUS_NO_TXN, "TXN_ID", txnId);
            List<string> fields = new List<string> { "TXN_TYPE", txn.txnType, "TXN_STATUS", txn.txnStatus };
            fields.AddRange(txn.fields());
            return reply("RETRIEVAL", STATUS_SUCC, fields.ToArray());
        }

        /// <summary>
        /// Closes the current batch: its approved transactions become settled, and their figures
        /// are kept under the batch number.
        /// </summary>
        private string doSettle()
        {
            Totals batch = new Totals();
            batch.batchNo = batchNo.ToString("D6");
            batch.settleDate = DateTime.Now.ToString("yyyyMMdd");
            foreach (Txn txn in txns.Values)
            {
                if (txn.batchNo == batch.batchNo && txn.txnStatus == "A")
                {
                    txn.txnStatus = "S";
                    batch.add(txn);
                }
            }
            batches[batchNo] = batch;
            batchNo++;
            return reply("SETTLE", STATUS_SUCC, batch.fields());
        }

        private string doSettleEnquiry(string batchId)
        {
            int id;
            Totals batch;
            if (!int.TryParse(batchId, out id) || !batches.TryGetValue(id, out batch))
                return reply("SETTLE_ENQUIRY", STATUS_NO_TXN, "BATCH_ID", batchId);
            return reply("SETTLE_ENQUIRY", STATUS_SUCC, batch.fields());
        }

        private string doBatchEnquiry(string settleDate)
        {
            Totals sum = new Totals();
            sum.settleDate = settleDate;
            int batchCount = 0;
            foreach (Totals batch in batches.Values)
            {
                if (batch.settleDate == settleDate)
                {
                    batchCount++;
                    sum.add(batch);
                }
            }
            List<string> fields = new List<string> { "BATCH_COUNT", batchCount.ToString() };
            fields.AddRange(sum.fields());
            return reply("BATCH_ENQUIRY", STATUS_SUCC, fields.ToArray());
        }

        /// <summary>
        /// Sums the approved and settled sales and refunds dated in a period yyyyMMdd-yyyyMMdd.
        /// </summary>
        private string doSummaryEnquiry(string period)
        {
            string[] dates = period.Split('-');
            DateTime date;
            if (dates.Length != 2
                || !DateTime.TryParseExact(dates[0], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || !DateTime.TryParseExact(dates[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return reply("SUMMARY_ENQUIRY", STATUS_REFUSED);

            Totals sum = new Totals();
            foreach (Txn txn in txns.Values)
            {
                if ((txn.txnStatus == "A" || txn.txnStatus == "S")
                    && string.CompareOrdinal(txn.txnDate, dates[0]) >= 0
                    && string.CompareOrdinal(txn.txnDate, dates[1]) <= 0)
                    sum.add(txn);
            }
            List<string> fields = new List<string> { "TXN_DATE_START_TO_END", period };
            fields.AddRange(sum.fields());
            return reply("SUMMARY_ENQUIRY", STATUS_SUCC, fields.ToArray());
        }

        private string doPrint(string txnId)
        {
            Txn txn;
            if (!txns.TryGetValue(txnId, out txn))
                return reply("PRINT", STATUS_NO_TXN, "TXN_ID", txnId);
            Console.WriteLine("=========== REPRINT ===========");
            Console.WriteLine("MID " + MID + "  TID " + TID);
            Console.WriteLine(txn.txnType + "  " + txn.paymentType + "  " + txn.pan);
            Console.WriteLine("DATE " + txn.txnDate + "  TIME " + txn.txnTime);
            Console.WriteLine("BATCH " + txn.batchNo + "  TRACE " + txn.traceNo);
            Console.WriteLine("REF " + txn.hostRef + "  AUTH " + txn.authCode);
            Console.WriteLine("AMOUNT " + amount(txn.txnAmt) + "  TIPS " + amount(txn.tips));
            Console.WriteLine("===============================");
            return reply("PRINT", STATUS_SUCC, "TXN_ID", txnId);
        }

        private static string getValue(JsonElement req, string name)
        {
            JsonElement value;
            if (!req.TryGetProperty(name, out value))
                return "";
            if (value.ValueKind == JsonValueKind.String)
                return value.GetString();
            return value.GetRawText();
        }

        private static string amount(decimal amt)
        {
            return amt.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A flat JSON object: EVENT_NAME is the request's plus _RESP, then STATUS, then the
        /// fields, given as name and value in turn.
        /// </summary>
        private static string reply(string eventName, string status, params string[] fields)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"EVENT_NAME\":\"" + eventName + "_RESP\",\"STATUS\":\"" + status + "\"");
            for (int i = 0; i + 1 < fields.Length; i += 2)
                sb.Append(",\"" + fields[i] + "\":\"" + fields[i + 1] + "\"");
            sb.Append("}");
            return sb.ToString();
        }

        private class Txn
        {
            public string txnId, txnType, txnStatus, paymentType, pan;
            public string txnDate, txnTime, traceNo, hostRef, authCode, batchNo;
            public decimal txnAmt, tips;

            public string[] fields()
            {
                // RESP_CODE is always "00" in this stub, whereas a real terminal reports the
                // response code that the host returns for the transaction.
                return new string[] {
                    "TXN_ID", txnId, "TXN_AMT", amount(txnAmt), "TIPS", amount(tips),
                    "PAYMENT_TYPE", paymentType, "RESP_CODE", "00", "MID", MID, "TID", TID, "PAN", pan,
                    "TXN_DATE", txnDate, "TXN_TIME", txnTime, "TRACE_NO", traceNo,
                    "HOST_REF", hostRef, "AUTH_CODE", authCode, "BATCH_NO", batchNo
                };
            }
        }

        /// <summary>
        /// Counts and totals of sales and refunds: one batch's, or a sum over batches or a period.
        /// </summary>
        private class Totals
        {
            public string batchNo, settleDate;
            public int saleCount, refundCount;
            public decimal saleTotal, refundTotal;

            public void add(Txn txn)
            {
                if (txn.txnType == "SALE")
                {
                    saleCount++;
                    saleTotal += txn.txnAmt;
                }
                else
                {
                    refundCount++;
                    refundTotal += txn.txnAmt;
                }
            }

            public void add(Totals other)
            {
                saleCount += other.saleCount;
                saleTotal += other.saleTotal;
                refundCount += other.refundCount;
                refundTotal += other.refundTotal;
            }

            public string[] fields()
            {
                List<string> fields = new List<string>();
                if (batchNo != null)
                    fields.AddRange(new string[] { "BATCH_NO", batchNo });
                if (settleDate != null)
                    fields.AddRange(new string[] { "SETTLE_DATE", settleDate });
                fields.AddRange(new string[] {
                    "SALE_COUNT", saleCount.ToString(), "SALE_TOTAL", amount(saleTotal),
                    "REFUND_COUNT", refundCount.ToString(), "REFUND_TOTAL", amount(refundTotal)
                });
                return fields.ToArray();
            }
        }
    }
}
