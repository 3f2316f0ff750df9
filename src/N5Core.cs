/*
 * Drives a payment terminal over a serial line and exposes it to COM clients through the class
 * interface and ProgId below. Most request methods clamp the caller's timeout, refuse while ifBusy
 * is set, clear the shared per-request fields, open the port, frame a JSON body as STX, BCD
 * length, body, ETX and LRC, write it, and spin until m_DataReceived stores a reply and raises
 * isReadyBack. That handler runs on the port's event thread, answers frames with ACK or NAK, and
 * shares state with the waiting loops only through instance fields. Sale, void and refund fall
 * back after 30 seconds to polling a retrieval for the same transaction id. initN5Core must run
 * first, as it stores the settings openSerialPort applies.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace n5coredll
{
    /// <summary>
    /// Interacting between N5 and PELVORA.
    /// </summary>
    [Guid("92138541-8E7B-43FD-A4A4-748F28A934CD")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("n5coredll.N5Core")]
    public class N5Core
    {
        /// <summary>
        /// STATUS value that counts as success when a reply is parsed by RequestResult or
        /// RetrievalResult; in retrieval replies it is also the text that gets rewritten to the
        /// final sale, void or refund status.
        /// </summary>
        private static string STATUS_SUCC = "00";
        /// <summary>
        /// Retrieval STATUS that the sale, void and refund flows treat as final: on seeing it they
        /// stop polling and return a reply they build themselves.
        /// </summary>
        private static string STATUS_NO_TXN = "13";

        //add for 2.4.1
        private static string ERR_STATUS_BUSY = "98";
        /// <summary>
        /// Together with the busy code above, these codes go into the STATUS of replies made
        /// locally by RequestResult.createRespErrJson and never come from the terminal: 100 for a
        /// rejected argument or an empty body or frame, 102 when the port cannot be opened, 103
        /// when the wait runs out.
        /// </summary>
        private static string ERR_STATUS_PARAM = "100";
        private static string ERR_STATUS_SYSTEM = "101";
        private static string ERR_STATUS_OPENCOM = "102";
        private static string ERR_STATUS_TIMEOUT = "103";

        /// <summary>
        /// Created lazily by openSerialPort and set back to null when opening fails;
        /// closeSerialPort only closes it, so a later open reuses the same object and reapplies the
        /// stored settings to it.
        /// </summary>
        private SerialPort serialPort1;

        /// <summary>
        /// Counts writes of currReqByteArr for the current request: sendReqMsg increments it, an
        /// ACK sets it back to 0, and resendReqMsg stops writing once it exceeds 3, so one request
        /// goes out at most four times.
        /// </summary>
        private int sendTime = 0;

        //add for 2.4.1
        private bool isSending = false;

        /// <summary>
        /// Framed bytes of the request in flight, kept so that a NAK can cause the same frame to be
        /// written again without rebuilding it.
        /// </summary>
        private byte[] currReqByteArr;
        /// <summary>
        /// Decoded body of the last frame that passed the length and LRC checks; written on the
        /// receive thread by onMsgReceived and read by the waiting loops, which treat null or empty
        /// as no reply yet.
        /// </summary>
        private string currResultJsonStr;

        /// <summary>
        /// Bytes received since the last reset over all chunks of one frame; the length check
        /// compares it with the header length plus the 5 framing bytes.
        /// </summary>
        private int mTotalRecvCount = 0;
        /// <summary>
        /// Assembly buffer for one incoming frame: STX at index 0, the BCD length at 1 and 2, the
        /// body from 3, then ETX and LRC.
        /// </summary>
        private byte[] mTotalRecvResult = new byte[10000];//由于终端存在较大字符串，此处建议直接为10000
        /// <summary>
        /// Offset in mTotalRecvResult where the next chunk is copied; only the chunks that do not
        /// yet end the frame advance it.
        /// </summary>
        private int mRecvIndex = 0;
        /// <summary>
        /// Number of DataReceived chunks since the last reset; the value 1 marks the first chunk,
        /// the only one that is checked for an ACK or for STX.
        /// </summary>
        private int mRecvTimes;

        /// <summary>
        /// Raised when a wait may end: by onMsgReceived after a valid frame, or by resendReqMsg
        /// when no write is pending or the writes are used up. The loops still require a non-empty
        /// currResultJsonStr before they return a reply.
        /// </summary>
        private bool isReadyBack = false;

        //add for 2.4.1
        private bool isGetACK = false;

        /// <summary>
        /// Instance handed out by getInstance; the public constructor still allows further
        /// instances, each with its own port and state.
        /// </summary>
        private static N5Core myInstance;

        /// <summary>
        /// Port settings kept as strings from initN5Core and converted in openSerialPort on each
        /// open: the numbers with Convert.ToInt32, stop bits and parity by enum name such as "One",
        /// "None" or "Even".
        /// </summary>
        private string portName = null;
        private string baudRate = null;
        private string dataBits = null;
        private string stopBits = null;
        private string parity = null;

        /// <summary>
        /// Guard that lets only one request checking it run at a time. Each such method sets it
        /// before touching the port and clears it on its return paths after that, while
        /// requestInnerRetrieval leaves it as its caller set it.
        /// </summary>
        private bool ifBusy = false;

        //add for 2.4.1 把abort的超时时间修改为10秒
        private int abortTimeout = 10000;

        /// <summary>
        /// Leaves every field at its declared default; no port is opened until initN5Core or a
        /// request calls openSerialPort.
        /// </summary>
        public N5Core()
        {

        }

        /// <summary>
        /// 获取单例
        /// </summary>
        /// <returns></returns>
        public static N5Core getInstance()
        {
            // Creates the shared instance on the first call and returns the same one afterwards,
            // so all callers of getInstance share one port, one busy flag and one receive buffer.
            if (myInstance == null)
                myInstance = new N5Core();
            return myInstance;
        }

        /// <summary>
        ///  初始化core对象，供其他函数使用
        /// </summary>
        /// <param name="pPortName">com端口</param>
        /// <param name="pBaudRate">Baud Rate</param>
        /// <param name="pDataBits">Data Bits</param>
        /// <param name="pStopBits">Stop Bits</param>
        /// <param name="pParity">Parity</param>
        ///  <param name="pTimeOut">timeout ,单位毫秒,小于2分钟默认为2分钟,大于5分钟默认为5分钟</param>
        /// <returns>
        ///   0:成功 －1:失败
        /// </returns>
        public int initN5Core(string pPortName, string pBaudRate, string pDataBits, string pStopBits, string pParity,string pTimeOut)
        {
            //空处理
            if (pPortName != null && !pPortName.Equals(String.Empty))
                portName = pPortName;
            else
                portName = "COM1";

            // Each setting falls back to a default when null or empty, so a call that gives only
            // the port name uses 9600 baud, 8 data bits, stop bits One and parity None.
            if (pBaudRate != null && !pBaudRate.Equals(String.Empty))
                baudRate = pBaudRate;
            else
                baudRate = "9600";

            if (pDataBits != null && !pDataBits.Equals(String.Empty))
                dataBits = pDataBits;
            else
                dataBits = "8";

            if (pStopBits != null && !pStopBits.Equals(String.Empty))
                stopBits = pStopBits;
            else
                stopBits = "One";

            if (pParity != null && !pParity.Equals(String.Empty))
                parity = pParity;
            else
                parity = "None";

            // Opening here checks the settings and leaves the port open for the link test; a baud
            // rate that is not a number or an unknown enum name makes openSerialPort return false,
            // and the method returns -1 without sending anything.
            bool isOpen = openSerialPort();
            if (isOpen)
            {   
               // The link test clamps pTimeOut on its own and blocks until a reply or the timeout.
               // Only a parsed reply STATUS of "00" gives 0; a busy, open or timeout error reply
               // maps to -1 as well.
               string resultJson= sendLinkTestRequest(pTimeOut);
               if (RequestResult.toReqResultFromJsonMsg(resultJson).Status == STATUS_SUCC)
                   return 0;//linkTest 成功
               else
                   return -1;  //linkTest 失败
            }
            // Reached only when the port could not be opened.
            return -1;
        }

        /// <summary>
        /// 作为交易记录唯一标识符
        /// </summary>
        /// <returns></returns>
        private static string getTxnId()
        {
            // Builds an id of 32 digits: 17 from the local time in the form yyyyMMddHHmmssfff,
            // followed by 15 random digits such as 482019375560213.
            StringBuilder txnIdSb = new StringBuilder();
            DateTime currDateTime = DateTime.Now;
            txnIdSb.Append(currDateTime.ToString("yyyyMMddHHmmssfff"));
            Console.WriteLine("txnIdSb = " + txnIdSb.ToString());
            int randomTime = 0;
            // randomTime is taken from the first 8 digits of the tick count, or from all of it
            // when shorter; it only decides whether the id gets completed and is not mixed into
            // the result.
            if (currDateTime.Ticks.ToString().Length > 8)
            {
                Console.WriteLine("Ticks.Length > 8 = " + currDateTime.Ticks.ToString());
                randomTime = int.Parse(currDateTime.Ticks.ToString().Substring(0, 8));
            }
            else
            {
                randomTime = int.Parse(currDateTime.Ticks.ToString());
            }
            // A value that is not positive yields an empty string instead of a partial id.
            if (randomTime > 0)
            {
                // A new Random is created for each call; each of its 15 Next(10) draws adds one
                // digit from 0 to 9.
                Random random = new Random();
                for (int i = 0; i < 15; i++)
                {
                    int num = random.Next(10);
                    txnIdSb.Append(num);
                }
                Console.WriteLine("txnIdSb.ToString = " + txnIdSb.ToString());
                return txnIdSb.ToString();
            }
            else
            {
                Console.WriteLine("randomTime is error = " + randomTime);
                return "";
            }

        }

        /// <summary>
        ///  sale请求
        /// </summary>
        /// <param name="dtxnId"> 交易ID</param>
        /// <param name="dtxnAmt"> 交易金额 单位元String格式</param>
        /// <param name="dtipAmt"> 小费 单位元String格式</param>
        /// <param name="appId">支付方式</param>
        /// <param name="qrcValue">扫描解析结果</param>
        /// <param name="pTimeout">超时时间</param>
        /// <returns>
        /// sale请求的Json结果
        /// </returns>
        public string requestSale(string dtxnId, string dtxnAmt, string dtipAmt, string appId, string qrcValue, string pTimeout)
        {
            // Sale without card data: pan and expDate are passed as empty strings, and processSale
            // does all checking, framing and waiting.
            return processSale(dtxnId, dtxnAmt, dtipAmt, appId, qrcValue, "", "", pTimeout);
        }

        /// <param name="dtxnId"> 交易ID</param>
        /// <param name="dtxnAmt"> 交易金额 单位元String格式</param>
        public string requestRefund(string dtxnId, string dtxnAmt, string appId, string qrcValue,
            string txnDate,string hostRefNo, string timeout)
        {
            // Thin wrapper; processRefund does the timeout clamping, the busy check, the framing
            // and the waiting.
            return processRefund(dtxnId, dtxnAmt, appId, qrcValue, txnDate,hostRefNo, timeout);
        }

        /// <summary>
        /// Runs one sale on the calling thread: argument checks, a wait of up to 30 s for the
        /// direct reply, then retrieval polling until the clamped timeout, and one more retrieval
        /// after that. It returns a JSON string in each case: the terminal's reply, a rewritten
        /// retrieval reply, a locally built failure reply, or an error from createRespErrJson.
        /// </summary>
        private string processSale(string dtxnId, string dtxnAmt, string dtipAmt, string appId, 
            string qrcValue, string pan, string expDate, string pTimeout)
        {
           // The busy check comes before any parsing, so a second call during a running request
           // gets the busy reply without touching the port or the shared fields.
           if (ifBusy)
               return RequestResult.createRespErrJson("SALE_RESP", ERR_STATUS_BUSY);
           else 
           {
               // decimal.Parse throws on a null or non-numeric amount. This happens before ifBusy
               // is set, so the exception leaves the busy flag clear. Amounts are read with a dot
               // as the decimal point, whatever the current culture.
               decimal txnAmt = decimal.Parse(dtxnAmt, System.Globalization.CultureInfo.InvariantCulture);
               decimal tipAmt = decimal.Parse(dtipAmt, System.Globalization.CultureInfo.InvariantCulture);
               ifBusy = true;

               // CompareTo(decimal.Zero) < 1 rejects zero as well as negatives for the amount,
               // while the tip may be zero: amount 0 is refused, amount 12.50 with tip 0 goes
               // through.
               if (txnAmt.CompareTo(decimal.Zero) < 1
                   || tipAmt.CompareTo(decimal.Zero) < 0)
               {
                   Console.WriteLine("dtxnAmt or dtipAmt parameter error");
                   // closeSerialPort checks IsOpen first, so this does nothing when no earlier
                   // request left the port open.
                   closeSerialPort();
                   ifBusy = false;
                   return RequestResult.createRespErrJson("SALE_RESP", ERR_STATUS_PARAM);
               }

               // Clamps the timeout to the range 120000 to 300000 ms: "60000" becomes "120000",
               // "400000" becomes "300000", "150000" stays, and null, empty or text int.Parse
               // rejects becomes "120000". The result is written back to pTimeout as a string and
               // parsed again after sending.
               int timeout = 0;

                //add for 2.4.1
               if (pTimeout != null && !pTimeout.Equals(String.Empty))
               {
                   try
                   {
                       timeout = int.Parse(pTimeout);
                       if (timeout < 2 * 60 * 1000)
                           pTimeout = "" + 2 * 60 * 1000;
                       else if (timeout > 5 * 60 * 1000)
                           pTimeout = "" + 5 * 60 * 1000;
                   }
                   catch
                   {
                       pTimeout = "" + 2 * 60 * 1000;
                   }
               }
               else
                   pTimeout = "" + 2 * 60 * 1000;

                // Clears every field shared with the receive handler, so flags, a retry count or a
                // reply left over from an earlier request cannot end this wait early.
                sendTime = 0;
                //add for 2.4.1
                isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;

                //add for 2.4.1
                isGetACK = false;

                // openSerialPort returns true at once when the port is still open, as it is right
                // after initN5Core; otherwise it reapplies the stored settings before opening.
                if (openSerialPort())
                {
                    // getPaymentApp turns appId into the PaymentApp given to the JSON builder.
                    PaymentApp payment = ObjectUtil.getPaymentApp(appId);
                    // With a null id a generated one is used, and that same value is also the key
                    // for the retrieval polling further down.
                    if (dtxnId == null)
                        dtxnId = getTxnId();
                    string reqSaleStr = SaleResult.toJsonForSale(dtxnId, txnAmt, tipAmt, payment, qrcValue, pan, expDate);
                    Console.WriteLine("reqSaleStr = " + reqSaleStr);
                    // A null or empty JSON body counts as a parameter error; the port is closed
                    // and ifBusy cleared before the error reply is returned.
                    if (reqSaleStr == null || "".Equals(reqSaleStr))
                    {
                        Console.WriteLine("reqSaleStr is null. ");
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("SALE_RESP", ERR_STATUS_PARAM);
                    }

                    // packReqMsg wraps the body in the frame; the check below stops an empty frame
                    // before the first write.
                    currReqByteArr = packReqMsg(reqSaleStr);

                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        Console.WriteLine("currReqByteArr is null. ");
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("SALE_RESP", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);

                    // sendReqMsg writes the frame once and marks it as in flight; later writes of
                    // the same frame happen only when m_DataReceived sees a NAK.
                    sendReqMsg();
                }
                else
                {
                    Console.WriteLine("serialPort no open. ");
                    closeSerialPort();
                    ifBusy = false;
                    return RequestResult.createRespErrJson("SALE_RESP", ERR_STATUS_OPENCOM);
                }

                // second holds whole seconds, e.g. 120000 ms gives 120, and ts.TotalSeconds >
                // second ends the loop just after 120 s.
                timeout = int.Parse(pTimeout);
                int second = timeout / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;

                int retrievalTimes = 0;
                DateTime retrievalPreSecond = DateTime.Now;
                // The loop polls without sleeping. Phase one, under 30 s, only waits for the
                // direct reply; phase two, from 30 s until the timeout, asks for the transaction
                // by retrieval instead.
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;

                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else if (ts.TotalSeconds < 30)
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        // isSending is true from the first write until an ACK clears it, and
                        // isGetACK is true after that ACK, so the resend call just above fires
                        // only when neither holds; in that case resendReqMsg only raises
                        // isReadyBack.
                        if (isReadyBack)
                        {
                            // isReadyBack can be raised without any reply, e.g. after four writes
                            // all got a NAK, so this check keeps the loop waiting in that case.
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                //add for 2.4.1
                                if (currResultJsonStr.Contains("\"SALE_RESP\""))
                                {
                                    // The port is closed only when the reply names SALE_RESP; any
                                    // other reply held in currResultJsonStr is still returned, but
                                    // the port stays open.
                                    closeSerialPort();
                                }

                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                    else
                    {
                        // Phase two sends a retrieval at once and then again whenever more than 5
                        // s have passed since the previous one returned. Each call can block for
                        // up to 10 s, so in a 120 s sale retrievals run from 30 s with gaps of
                        // about 5 to 15 s until the outer timeout; the sale sets no cap on their
                        // number.
                        System.TimeSpan intervalTime = dateTime - retrievalPreSecond;
                        //五秒一次retrieval
                        if (retrievalTimes == 0 || (retrievalTimes > 0 && intervalTime.TotalSeconds > 5))
                        {
                            // requestInnerRetrieval reuses the shared fields and replaces
                            // currReqByteArr, so from here on a NAK resends the retrieval frame,
                            // not the sale frame; ifBusy stays set while it runs.
                            String retrievalResultJson
                            = requestInnerRetrieval(dtxnId, 10000);
                            retrievalTimes++;
                            retrievalPreSecond = System.DateTime.Now;
                            
                            if (retrievalResultJson != null
                                && !"".Equals(retrievalResultJson))
                            {
                                // The reply is parsed only to read STATUS and the transaction
                                // status; the raw JSON is kept and edited by text replacement.
                                RetrievalResult retrievalResult = RetrievalResult
                                        .toRetrievalResultFromJsonMsg(retrievalResultJson);
                                // Any STATUS "00" retrieval ends the sale. While the transaction
                                // is still Confirming the reply is returned unchanged,
                                // RETRIEVAL_RESP event name included; otherwise it is renamed and
                                // its STATUS set from the transaction status.
                                if (retrievalResult.Status == STATUS_SUCC)
                                {

                                    if (retrievalResult.TxnStatus != TxnStatus.Confirming)
                                    {

                                        // Plain text replacement: every occurrence of
                                        // RETRIEVAL_RESP is renamed, and only a STATUS written
                                        // exactly as "STATUS":"00" with no spaces is rewritten.
                                        retrievalResultJson = retrievalResultJson
                                                .Replace("RETRIEVAL_RESP","SALE_RESP");

                                        String txnStatus = "10";// 交易失败

                                        // Only Approved counts as success for a sale; any other
                                        // final status, Voided or Failed among them, gives "10".
                                        if (retrievalResult.TxnStatus == TxnStatus.Approved)
                                        {

                                            txnStatus = STATUS_SUCC;// 交易成功

                                        }
                                        else
                                        {

                                            txnStatus = "10";// 交易失败
                                        }

                                        retrievalResultJson = retrievalResultJson.Replace(
                                                "\"STATUS\":\"00\"", "\"STATUS\":\""
                                                        + txnStatus + "\"");
                             
                                    }
                                    
                                    ifBusy = false;
                                    closeSerialPort();
                                    return retrievalResultJson;
                                }
                                else if (retrievalResult.Status == STATUS_NO_TXN)
                                {
                                    // Built by hand: TXN_ID and QRC_VALUE are escaped with
                                    // RefundResult.jsonEscape, and the amount is written with the
                                    // invariant culture, so 12.5 appears as 12.5 with a dot
                                    // whatever the machine's culture.
                                    string retrievalRes = "{\"EVENT_NAME\":\"SALE_RESP\",\"STATUS\":\"10\",\"TXN_ID\":\""
                                    +RefundResult.jsonEscape(dtxnId)+"\",\"TXN_AMT\":"+txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture)+",\"QRC_VALUE\":\""+RefundResult.jsonEscape(qrcValue)+"\"}";

                                    ifBusy = false;
                                    closeSerialPort();
                                    return retrievalRes;
                                }
                            }
                        }
                        // Cleared at the end of every phase-two pass; requestInnerRetrieval clears
                        // it again before each of its own sends.
                        isReadyBack = false;
                    }
                }

                //设备端超时后查账
                String retrievalResultJson_beforeTimeoutFail
                            = requestInnerRetrieval(dtxnId, 10000);
                // After the loop one more retrieval is made under the phase-two rules; only when
                // it brings neither "00" nor "13", for instance its own timeout or parameter
                // error, does the sale report ERR_STATUS_TIMEOUT.
                RetrievalResult retrievalResult_beforeTimeoutFail = RetrievalResult
                        .toRetrievalResultFromJsonMsg(retrievalResultJson_beforeTimeoutFail);
                if (retrievalResult_beforeTimeoutFail.Status == STATUS_SUCC)
                {

                    if (retrievalResult_beforeTimeoutFail.TxnStatus != TxnStatus.Confirming)
                    {

                        retrievalResultJson_beforeTimeoutFail = retrievalResultJson_beforeTimeoutFail
                                .Replace("RETRIEVAL_RESP","SALE_RESP");

                        String txnStatus = "10";// 交易失败

                        if (retrievalResult_beforeTimeoutFail.TxnStatus == TxnStatus.Approved)
                        {

                            txnStatus = STATUS_SUCC;// 交易成功

                        }
                        else
                        {

                            txnStatus = "10";// 交易失败
                        }

                        retrievalResultJson_beforeTimeoutFail = retrievalResultJson_beforeTimeoutFail.Replace(
                                "\"STATUS\":\"00\"", "\"STATUS\":\""
                                        + txnStatus + "\"");

                    }

                    ifBusy = false;
                    closeSerialPort();
                    return retrievalResultJson_beforeTimeoutFail;
                }
                else if (retrievalResult_beforeTimeoutFail.Status == STATUS_NO_TXN)
                {
                    string retrievalRes = "{\"EVENT_NAME\":\"SALE_RESP\",\"STATUS\":\"10\",\"TXN_ID\":\""
                    + RefundResult.jsonEscape(dtxnId) + "\",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"QRC_VALUE\":\"" + RefundResult.jsonEscape(qrcValue) + "\"}";

                    ifBusy = false;
                    closeSerialPort();
                    return retrievalRes;
                }
             
                //超时
                Console.WriteLine("Timeout return : "+ DateTime.Now.ToString());
                closeSerialPort();
                ifBusy = false;
                return RequestResult.createRespErrJson("SALE_RESP", ERR_STATUS_TIMEOUT);
           }
        }


        /// <summary>
        /// void请求
        /// </summary>
        /// <param name="originalEcrRefTxnId">原交易Id</param>
        /// <param name="qrcValue">扫描解析结果</param>
        /// <param name="pTimeout">超时时间</param>
        /// <returns></returns>
        public string requestVoid(string originalEcrRefTxnId, string qrcValue, string pTimeout)
        {
            // Voids an earlier transaction named by originalEcrRefTxnId. The timeout is clamped
            // before the busy check, with the same 120000 to 300000 ms rules as processSale.
            int timeout = 0;
            if (pTimeout != null && !pTimeout.Equals(String.Empty))
            {
                try
                {
                    timeout = int.Parse(pTimeout);
                    if (timeout < 2 * 60 * 1000)
                        pTimeout = "" + 2 * 60 * 1000;
                    else if (timeout > 5 * 60 * 1000)
                        pTimeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    pTimeout = "" + 2 * 60 * 1000;
                }
            }
            else
                pTimeout = "" + 2 * 60 * 1000;

            if (ifBusy)
                return RequestResult.createRespErrJson("VOID_RESP", ERR_STATUS_BUSY);
            else
            {
                ifBusy=true;

                // A null, empty or whitespace-only id is rejected before any port access; the same
                // id is used in the void request and as the retrieval key.
                if (originalEcrRefTxnId == null
                    || "".Equals(originalEcrRefTxnId.Trim()))
                {
                    Console.WriteLine("parameter error");
                    closeSerialPort();
                    ifBusy = false;
                    return RequestResult.createRespErrJson("VOID_RESP", ERR_STATUS_PARAM);
                }

                sendTime = 0;
                //add for 2.4.1
                 isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;
                
                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {

                    // toJsonForVoid receives only the original id and qrcValue; a null or empty
                    // result is treated as a parameter error.
                    string reqVoidStr = VoidResult.toJsonForVoid(originalEcrRefTxnId, qrcValue);
                    Console.WriteLine("reqVoidStr = " + reqVoidStr);
                    if (reqVoidStr == null || "".Equals(reqVoidStr))
                    {
                        Console.WriteLine("reqVoidStr is null. ");
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("VOID_RESP", ERR_STATUS_PARAM);
                    }
                    currReqByteArr = packReqMsg(reqVoidStr);

                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        Console.WriteLine("currReqByteArr is null. ");
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("VOID_RESP", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                    sendReqMsg();
                }
                else
                {
                    Console.WriteLine("serialPort no open. ");
                    closeSerialPort();
                    ifBusy = false;
                    return RequestResult.createRespErrJson("VOID_RESP", ERR_STATUS_OPENCOM);
                }

                timeout = int.Parse(pTimeout);

                int second = timeout / 1000;
                System.DateTime preSecond = System.DateTime.Now;
                bool timeoutFlag = false;
                int retrievalTimes = 0;
                System.DateTime retrievalPreSecond = System.DateTime.Now;
                while (!timeoutFlag)
                {
                    System.DateTime currTime = System.DateTime.Now;
                    System.TimeSpan timeSpan = currTime - preSecond;

                    // Same two phases as the sale, but phase two stops after 12 retrievals with
                    // the timeout reply. In a 120 s void whose retrievals return at once, they
                    // start at about 30, 35, up to 85 s, and the pass after the twelfth ends the
                    // loop.
                    if (timeSpan.TotalSeconds > second)
                        timeoutFlag = true;
                    //正常结果轮询
                    else if(timeSpan.TotalSeconds<30)
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                //add for 2.4.1
                                if (currResultJsonStr.Contains("\"VOID_RESP\""))
                                    closeSerialPort();

                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                    //30秒处理
                    else
                    {
                        // The void closes the port on every phase-two pass, also on passes that
                        // only wait out the 5 s gap; requestInnerRetrieval reopens it through
                        // openSerialPort before each retrieval send.
                        closeSerialPort();
                        System.TimeSpan intervalTime = currTime - retrievalPreSecond;
                        //12次查账
                        if (retrievalTimes >= 12)
                            timeoutFlag = true;//60秒 超时处理
                        else if (retrievalTimes == 0 || (retrievalTimes > 0 && intervalTime.TotalSeconds > 5))
                        {
                            //  查账
                            String retrievalResultJson
                            = requestInnerRetrieval(originalEcrRefTxnId, 10000);
                            retrievalTimes++;
                            retrievalPreSecond = System.DateTime.Now;
                            //正常结果处理
                            if (retrievalResultJson != null && !("".Equals(retrievalResultJson)))
                            {
                                RetrievalResult retrievalResult =
                                    RetrievalResult.toRetrievalResultFromJsonMsg(retrievalResultJson);
                                if (retrievalResult.Status == STATUS_SUCC)
                                {

                                    if (retrievalResult.TxnStatus != TxnStatus.Confirming)
                                    {

                                        retrievalResultJson = retrievalResultJson
                                                .Replace("RETRIEVAL_RESP",
                                               "VOID_RESP");

                                        String txnStatus = "10";// 交易失败

                                        // For a void, a transaction now Voided or Failed counts as
                                        // success "00"; every other final status, Approved
                                        // included, gives "10".
                                        if (retrievalResult.TxnStatus == TxnStatus.Voided ||
                                            retrievalResult.TxnStatus == TxnStatus.Failed)
                                        {

                                            txnStatus = STATUS_SUCC;// 交易成功

                                        }
                                        else
                                        {

                                            txnStatus = "10";// 交易失败
                                        }

                                        retrievalResultJson = retrievalResultJson.Replace(
                                                "\"STATUS\":\"00\"", "\"STATUS\":\""
                                                        + txnStatus + "\"");

                                    }

                                    ifBusy = false;
                                    closeSerialPort();
                                    return retrievalResultJson;
                                }
                                else if (retrievalResult.Status == STATUS_NO_TXN)
                                {
                                    // Unlike sale and refund, a missing transaction is reported
                                    // with STATUS "13" passed through, not "10", and with no
                                    // amount or QR value.
                                    string retrievalRes="{\"EVENT_NAME\":\"VOID_RESP\",\"STATUS\":\""
                                    + STATUS_NO_TXN+"\",\"TXN_ID\":\""+RefundResult.jsonEscape(originalEcrRefTxnId)+"\"}";
                                    ifBusy = false;
                                    closeSerialPort();
                                    return retrievalRes;
                                }
                            }
                        }
                        isReadyBack = false;
                    }
                }

                //超时
                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                // No extra retrieval after the loop, unlike the sale: the void reports the timeout
                // as soon as the clamp or the 12-retrieval cap is reached.
                closeSerialPort();
                ifBusy = false;
                return RequestResult.createRespErrJson("VOID_RESP", ERR_STATUS_TIMEOUT);
           }
        }

        private string processRefund(string dtxnId, string dtxnAmt, string appId, string qrcValue,
                  string txnDate,string hostRefNo, string pTimeout)
        {
            // Refund flow, built like the void with its 12-retrieval cap, but keyed by dtxnId,
            // which is generated when null, and carrying an amount; the timeout is clamped before
            // the busy check.
            int timeout = 0;
            if (pTimeout != null && !pTimeout.Equals(String.Empty))
            {
                try
                {
                    timeout = int.Parse(pTimeout);
                    if (timeout < 2 * 60 * 1000)
                        pTimeout = "" + 2 * 60 * 1000;
                    else if (timeout > 5 * 60 * 1000)
                        pTimeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    pTimeout = "" + 2 * 60 * 1000;
                }
            }
            else
                pTimeout = "" + 2 * 60 * 1000;

            if (ifBusy)
                return RequestResult.createRespErrJson("REFUND_RESP", ERR_STATUS_BUSY);
           else
           {
               // decimal.Parse throws on bad input before ifBusy is set, the same as in the sale
               // flow.
               decimal txnAmt = decimal.Parse(dtxnAmt, System.Globalization.CultureInfo.InvariantCulture);
               ifBusy = true;

               // Zero or negative amounts are rejected; a refund has no tip to check.
               if (txnAmt.CompareTo(decimal.Zero) < 1)
               {
                   Console.WriteLine("parameter error");
                   closeSerialPort();
                   ifBusy = false;
                   return RequestResult.createRespErrJson("REFUND_RESP", ERR_STATUS_PARAM);
               }

               sendTime = 0;
                //add for 2.4.1
               isSending = false;
               mRecvTimes = 0;
               isReadyBack = false;
               currReqByteArr = null;
               currResultJsonStr = null;
              
                //add for 2.4.1
               isGetACK = false;

               if (openSerialPort())
               {

                   // txnDate and hostRefNo go to toJsonForRefund without any check here; a null or
                   // empty result from it becomes a parameter error.
                   PaymentApp payment = ObjectUtil.getPaymentApp(appId);
                   if (dtxnId == null)
                       dtxnId = getTxnId();
                   string reqRefundStr = RefundResult.toJsonForRefund(dtxnId, txnAmt, payment, qrcValue, txnDate, hostRefNo);
                    Console.WriteLine("reqRefundStr = " + reqRefundStr);
                    if (reqRefundStr == null || "".Equals(reqRefundStr))
                    {
                        Console.WriteLine("reqRefundStr is null. ");
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("REFUND_RESP", ERR_STATUS_PARAM);
                    }
                    currReqByteArr = packReqMsg(reqRefundStr);

                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        Console.WriteLine("currReqByteArr is null. ");
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("REFUND_RESP", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                    sendReqMsg();
                }
                else
                {
                    Console.WriteLine("serialPort no open. ");
                    closeSerialPort();
                    ifBusy = false;
                    return RequestResult.createRespErrJson("REFUND_RESP", ERR_STATUS_OPENCOM);
                }


                timeout = int.Parse(pTimeout);

                int second = timeout / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                int retrievalTimes = 0;
                DateTime retrievalPreSecond = DateTime.Now;

                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else if (ts.TotalSeconds < 30)
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                //add for 2.4.1
                                if (currResultJsonStr.Contains("\"REFUND_RESP\""))
                                    closeSerialPort();

                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }

                    }
                    else
                    {
                        // Unlike the void, the port stays open between retrieval passes, so
                        // requestInnerRetrieval finds it open and writes at once.
                        System.TimeSpan intervalTime = dateTime - retrievalPreSecond;

                        if (retrievalTimes >= 12)
                            timeoutFlag = true;
                        else if (retrievalTimes == 0 || (retrievalTimes > 0 && intervalTime.TotalSeconds > 5))
                        {
                            String retrievalResultJson
                              = requestInnerRetrieval(dtxnId, 10000);
                            retrievalTimes++;
                            retrievalPreSecond = System.DateTime.Now;

                            if (retrievalResultJson != null
                                && !"".Equals(retrievalResultJson))
                            {
                                RetrievalResult retrievalResult =
                                    RetrievalResult.toRetrievalResultFromJsonMsg(retrievalResultJson);
                                if (retrievalResult.Status == STATUS_SUCC)
                                {

                                    if (retrievalResult.TxnStatus != TxnStatus.Confirming)
                                    {

                                        retrievalResultJson = retrievalResultJson
                                                .Replace("RETRIEVAL_RESP",
                                                "REFUND_RESP");

                                        String txnStatus = "10";// 交易失败

                                        // Approved is success for a refund, as for the sale; other
                                        // final statuses give "10".
                                        if (retrievalResult.TxnStatus == TxnStatus.Approved)
                                        {

                                            txnStatus = STATUS_SUCC;// 交易成功

                                        }
                                        else
                                        {

                                            txnStatus = "10";// 交易失败
                                        }

                                        retrievalResultJson = retrievalResultJson.Replace(
                                                "\"STATUS\":\"00\"", "\"STATUS\":\""
                                                        + txnStatus + "\"");

                                    }

                                    ifBusy = false;
                                    closeSerialPort();
                                    return retrievalResultJson;
                                }
                                else if (retrievalResult.Status == STATUS_NO_TXN)
                                {
                                    // A missing transaction gives a REFUND_RESP with STATUS "10",
                                    // id, amount and QR value, built the same way as the sale's.
                                    string retrievalRes="{\"EVENT_NAME\":\"REFUND_RESP\",\"STATUS\":\"10\",\"TXN_ID\":\""+RefundResult.jsonEscape(dtxnId)+"\",\"TXN_AMT\":"+txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture)+",\"QRC_VALUE\":\""
                                    +RefundResult.jsonEscape(qrcValue)+"\"}";
                                    ifBusy = false;
                                    closeSerialPort();
                                    return retrievalRes;
                                }
                            }
                        }
                        isReadyBack = false;
                    }
                }

                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                // No final retrieval here either; the refund reports the timeout right after the
                // loop.
                closeSerialPort();
                ifBusy = false;
                return RequestResult.createRespErrJson("REFUND_RESP", ERR_STATUS_TIMEOUT);
           }
        }

        /// <summary>
        /// 链接测试请求
        /// </summary>
        /// <param name="timeout">超时时间</param>
        /// <returns></returns>
        public string sendLinkTestRequest(string timeout)
        {
            //add for 2.4.1
            int timeoutMs = 0;
            // Clamped like the other requests, so a pTimeOut below 120000 ms from initN5Core still
            // waits up to 120 s when the terminal does not answer.
            if (timeout != null && !timeout.Equals(String.Empty))
            {
                try
                {
                    timeoutMs = int.Parse(timeout);
                    if (timeoutMs < 2 * 60 * 1000)
                        timeout = "" + 2 * 60 * 1000;
                    else if (timeoutMs > 5 * 60 * 1000)
                        timeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    timeout = "" + 2 * 60 * 1000;
                }
            }
            else
                timeout = "" + 2 * 60 * 1000;

            timeoutMs = int.Parse(timeout);

            if (ifBusy)
                return RequestResult.createRespErrJson("ECHO_RESP", ERR_STATUS_BUSY);
            else
            {
                ifBusy = true;

                sendTime = 0;
                //add for 2.4.1
                isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;

                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {
                    // The link-test body comes from RequestResult.toJsonForLinkTest and needs no
                    // arguments.
                    currReqByteArr = packReqMsg(RequestResult.toJsonForLinkTest());
                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("ECHO_RESP", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                    sendReqMsg();
                }
                else
                {
                    closeSerialPort();
                    ifBusy = false;
                    return RequestResult.createRespErrJson("ECHO_RESP", ERR_STATUS_OPENCOM);
                }

                int second = timeoutMs / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    // A single-phase wait with no retrieval: it ends on a reply or just after the
                    // clamped timeout.
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            // Waits 500 ms and then closes the port. If isReadyBack came from
                            // resendReqMsg with no reply stored, the port is still closed and the
                            // loop keeps running until the timeout.
                            System.Threading.Thread.Sleep(500);
                            closeSerialPort();

                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                }

                ifBusy = false;
                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                closeSerialPort();
                return RequestResult.createRespErrJson("ECHO_RESP", ERR_STATUS_TIMEOUT);
            }
        }

        /// <summary>
        /// 结算请求
        /// </summary>
        /// <param name="timeout">超时时间</param>
        /// <returns></returns>
        public string sendSettlementtRequest(string timeout)
        {
            //add for 2.4.1
            int timeoutMs = 0;
            // Settlement with a fixed body from toJsonForSettlement; same clamp, busy guard and
            // single-phase wait as the link test, with error replies under SETTLE_RESP.
            if (timeout != null && !timeout.Equals(String.Empty))
            {
                try
                {
                    timeoutMs = int.Parse(timeout);
                    if (timeoutMs < 2 * 60 * 1000)
                        timeout = "" + 2 * 60 * 1000;
                    else if (timeoutMs > 5 * 60 * 1000)
                        timeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    timeout = "" + 2 * 60 * 1000;
                }
            }
            else
                timeout = "" + 2 * 60 * 1000;

            timeoutMs = int.Parse(timeout);
            if (ifBusy)
                return RequestResult.createRespErrJson("SETTLE_RESP", ERR_STATUS_BUSY);
            else
            {
                ifBusy = true;

                sendTime = 0;
                //add for 2.4.1
                isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;

                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {
                    currReqByteArr = packReqMsg(RequestResult.toJsonForSettlement());
                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("SETTLE_RESP", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                    sendReqMsg();
                }
                else {
                    ifBusy = false;
                    closeSerialPort();
                    return RequestResult.createRespErrJson("SETTLE_RESP", ERR_STATUS_OPENCOM);
                }

                int second = timeoutMs / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            // The port is closed as soon as isReadyBack is seen, without the link
                            // test's 500 ms pause; if no reply text is stored the loop goes on
                            // waiting with the port closed.
                            closeSerialPort();
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                }

                // This timeout path clears ifBusy but does not close the port, so it stays open
                // for the next request's openSerialPort to reuse.
                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                ifBusy = false;
                return RequestResult.createRespErrJson("SETTLE_RESP", ERR_STATUS_TIMEOUT);
            }
        }

        /// <summary>
        /// Sends the fixed body from toJsonGetInfo; the flow matches sendSettlementtRequest apart
        /// from the body and the GETDEVICEINFO_RESP name in error replies, port left open on
        /// timeout included.
        /// </summary>
        public string requestGetInfo(string timeout)
        {
            //add for 2.4.1
            int timeoutMs = 0;
            if (timeout != null && !timeout.Equals(String.Empty))
            {
                try
                {
                    timeoutMs = int.Parse(timeout);
                    if (timeoutMs < 2 * 60 * 1000)
                        timeout = "" + 2 * 60 * 1000;
                    else if (timeoutMs > 5 * 60 * 1000)
                        timeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    timeout = "" + 2 * 60 * 1000;
                }
            }
            else
                timeout = "" + 2 * 60 * 1000;

            timeoutMs = int.Parse(timeout);
            if (ifBusy)
                return RequestResult.createRespErrJson("GETDEVICEINFO_RESP", ERR_STATUS_BUSY);
            else
            {
                ifBusy = true;

                sendTime = 0;
                //add for 2.4.1
                isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;

                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {
                    currReqByteArr = packReqMsg(RequestResult.toJsonGetInfo());
                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("GETDEVICEINFO_RESP", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                    sendReqMsg();
                }
                else {
                    ifBusy = false;
                    closeSerialPort();
                    return RequestResult.createRespErrJson("GETDEVICEINFO_RESP", ERR_STATUS_OPENCOM);
                }

                int second = timeoutMs / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            closeSerialPort();
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                }

                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                ifBusy = false;
                return RequestResult.createRespErrJson("GETDEVICEINFO_RESP", ERR_STATUS_TIMEOUT);
            }
        }

        /// <summary>
        /// Same single-phase flow with the body from toCheckUpdate; its error replies use the event
        /// name CHECKUPDATE, without a _RESP suffix.
        /// </summary>
        public string checkUpdate(string timeout)
        {
            //add for 2.4.1
            int timeoutMs = 0;
            if (timeout != null && !timeout.Equals(String.Empty))
            {
                try
                {
                    timeoutMs = int.Parse(timeout);
                    if (timeoutMs < 2 * 60 * 1000)
                        timeout = "" + 2 * 60 * 1000;
                    else if (timeoutMs > 5 * 60 * 1000)
                        timeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    timeout = "" + 2 * 60 * 1000;
                }
            }
            else
                timeout = "" + 2 * 60 * 1000;

            timeoutMs = int.Parse(timeout);
            if (ifBusy)
                return RequestResult.createRespErrJson("CHECKUPDATE", ERR_STATUS_BUSY);
            else
            {
                ifBusy = true;

                sendTime = 0;

                //add for 2.4.1
                isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;

                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {
                    currReqByteArr = packReqMsg(RequestResult.toCheckUpdate());
                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("CHECKUPDATE", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                    sendReqMsg();
                }
                else {
                    ifBusy = false;
                    closeSerialPort();
                    return RequestResult.createRespErrJson("CHECKUPDATE", ERR_STATUS_OPENCOM);
                }

                int second = timeoutMs / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            closeSerialPort();
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                }

                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                ifBusy = false;
                return RequestResult.createRespErrJson("CHECKUPDATE", ERR_STATUS_TIMEOUT);
            }
        }

        /// <summary>
        /// Same flow with the body from toExecuteUpdate and EXECUTEUPDATE as the error event name;
        /// the wait is still clamped to at most 300000 ms, so a reply that takes longer ends in the
        /// timeout reply here.
        /// </summary>
        public string executeUpdate(string timeout)
        {
            //add for 2.4.1
            int timeoutMs = 0;
            if (timeout != null && !timeout.Equals(String.Empty))
            {
                try
                {
                    timeoutMs = int.Parse(timeout);
                    if (timeoutMs < 2 * 60 * 1000)
                        timeout = "" + 2 * 60 * 1000;
                    else if (timeoutMs > 5 * 60 * 1000)
                        timeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    timeout = "" + 2 * 60 * 1000;
                }
            }
            else
                timeout = "" + 2 * 60 * 1000;

            timeoutMs = int.Parse(timeout);
            if (ifBusy)
                return RequestResult.createRespErrJson("EXECUTEUPDATE", ERR_STATUS_BUSY);
            else
            {
                ifBusy = true;

                sendTime = 0;

                //add for 2.4.1
                isSending = false;

                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;

                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {
                    currReqByteArr = packReqMsg(RequestResult.toExecuteUpdate());
                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("EXECUTEUPDATE", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                    sendReqMsg();
                }
                else {
                    ifBusy = false;
                    closeSerialPort();
                    return RequestResult.createRespErrJson("EXECUTEUPDATE", ERR_STATUS_OPENCOM);
                }

                int second = timeoutMs / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            closeSerialPort();
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                }

                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                ifBusy = false;
                return RequestResult.createRespErrJson("EXECUTEUPDATE", ERR_STATUS_TIMEOUT);
            }
        }

        /// <summary>
        /// Public retrieval entry point. It holds ifBusy while it waits, like the other requests.
        /// </summary>
        public string requestRetrieval(string txnId, string timeout)
        {
            // Clamp and busy check as elsewhere; a blank txnId is rejected after ifBusy has been
            // set, and that path clears it again.
            int timeoutMs = 0;
            if (timeout != null && !timeout.Equals(String.Empty))
            {
                try
                {
                    timeoutMs = int.Parse(timeout);
                    if (timeoutMs < 2 * 60 * 1000)
                        timeout = "" + 2 * 60 * 1000;
                    else if (timeoutMs > 5 * 60 * 1000)
                        timeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    timeout = "" + 2 * 60 * 1000;
                }
            }
            else
                timeout = "" + 2 * 60 * 1000;

            timeoutMs = int.Parse(timeout);
            if (ifBusy)
                return RequestResult.createRespErrJson("RETRIEVAL_RESP", ERR_STATUS_BUSY);
            else {
                ifBusy = true;
                if (txnId == null
                    || "".Equals(txnId.Trim()))
                {
                    Console.WriteLine("parameter error");
                    closeSerialPort();
                    ifBusy = false;
                    return RequestResult.createRespErrJson("RETRIEVAL_RESP", ERR_STATUS_PARAM);
                }

                sendTime = 0;

                //add for 2.4.1
                isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;

                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {

                    // Uses the same body builder as requestInnerRetrieval, but this public path
                    // owns ifBusy and waits the full clamped timeout rather than 10 s.
                    string reqRetrievalStr = RetrievalResult.toJsonForRetrieval(txnId);
                    Console.WriteLine("reqRetrievalStr = " + reqRetrievalStr);
                    if (reqRetrievalStr == null || "".Equals(reqRetrievalStr))
                    {

                        Console.WriteLine("reqRetrievalStr is null. ");
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("RETRIEVAL_RESP", ERR_STATUS_PARAM);
                    }
                    currReqByteArr = packReqMsg(reqRetrievalStr);

                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        Console.WriteLine("currReqByteArr is null. ");
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("RETRIEVAL_RESP", ERR_STATUS_PARAM);
                    }

                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);

                    sendReqMsg();
                }
                else
                {
                    Console.WriteLine("serialPort no open. ");
                    closeSerialPort();
                    ifBusy = false;
                    return RequestResult.createRespErrJson("RETRIEVAL_RESP", ERR_STATUS_OPENCOM);
                }

                // Parses the already clamped string again; timeoutMs keeps the value it had
                // before.
                timeoutMs = int.Parse(timeout);

                int second = timeoutMs / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            closeSerialPort();
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                }

                // The timeout path closes the port and clears ifBusy.
                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                closeSerialPort();
                ifBusy = false;
                return RequestResult.createRespErrJson("RETRIEVAL_RESP", ERR_STATUS_TIMEOUT);
            }
        }

        /// <summary>
        /// 查账请求
        /// </summary>
        /// <param name="txnId">交易Id</param>
        /// <param name="pTimeOut">超时时间 单位：毫秒 </param>
        /// <returns></returns>
        private string requestInnerRetrieval(string txnId,int pTimeOut)
        {
                // Helper for phase two of sale, void and refund: sends one retrieval and waits up
                // to pTimeOut ms. It neither checks nor sets ifBusy and never closes the port,
                // leaving both to its caller; its error cases come back as RETRIEVAL_RESP error
                // JSON.
                if (txnId == null
                    || "".Equals(txnId.Trim()))
                {
                    Console.WriteLine("parameter error");
                    return RequestResult.createRespErrJson("RETRIEVAL_RESP", ERR_STATUS_PARAM);
                }

                // Resets the same shared fields as a full request, dropping the outer request's
                // frame and any stored reply; any valid frame that arrives during this wait
                // becomes its result, whatever event it carries.
                sendTime = 0;
                //add for 2.4.1
                isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;
                
                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {

                    string reqRetrievalStr = RetrievalResult.toJsonForRetrieval(txnId);
                    Console.WriteLine("reqRetrievalStr = " + reqRetrievalStr);
                    if (reqRetrievalStr == null || "".Equals(reqRetrievalStr))
                    {

                        Console.WriteLine("reqRetrievalStr is null. ");
                        return RequestResult.createRespErrJson("RETRIEVAL_RESP", ERR_STATUS_PARAM);
                    }
                    currReqByteArr = packReqMsg(reqRetrievalStr);

                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        Console.WriteLine("currReqByteArr is null. ");
                        return RequestResult.createRespErrJson("RETRIEVAL_RESP", ERR_STATUS_PARAM);
                    }

                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);

                    sendReqMsg();
                }
                else
                {
                    Console.WriteLine("serialPort no open. ");
                    return RequestResult.createRespErrJson("RETRIEVAL_RESP", ERR_STATUS_OPENCOM);
                }

                // All callers pass 10000 ms, so second is 10 and the loop ends just after 10 s
                // without a reply.
                int second = pTimeOut / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                // ifBusy stays set: the outer sale, void or refund clears it on
                                // its own return path.
                                return currResultJsonStr;
                            }
                        }
                    }
                }

                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                return RequestResult.createRespErrJson("RETRIEVAL_RESP", ERR_STATUS_TIMEOUT);
        }

        /// <summary>
        /// 中止请求
        /// </summary>
        /// <returns></returns>
        public string sendAbortRequest()
        {
            // Abort with no busy check and no busy flag, so it can be sent while another request
            // holds ifBusy. It resets the same shared fields that request's loop reads, and its
            // own wait is fixed by abortTimeout at 10 s instead of a caller timeout.
            sendTime = 0;

            //add for 2.4.1
            isSending = false;
            mRecvTimes = 0;
            isReadyBack = false;
            currReqByteArr = null;
            currResultJsonStr = null;
            
            //add for 2.4.1
            isGetACK = false;

            if (openSerialPort())
            {

                string abortStr = RequestResult.toJsonForAbort();
                Console.WriteLine("abortStr = " + abortStr);
                if (abortStr == null || "".Equals(abortStr))
                {
                    Console.WriteLine("abortStr is null. ");
                    closeSerialPort();
                    return RequestResult.createRespErrJson("ABORT_RESP", ERR_STATUS_PARAM);
                }
                currReqByteArr = packReqMsg(abortStr);

                if (currReqByteArr == null || currReqByteArr.Length == 0)
                {
                    Console.WriteLine("currReqByteArr is null. ");
                    closeSerialPort();
                    return RequestResult.createRespErrJson("ABORT_RESP", ERR_STATUS_PARAM);
                }
                Console.WriteLine("currReqByteArr = " + currReqByteArr);
                Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                sendReqMsg();
            }
            else
            {
                Console.WriteLine("serialPort no open. ");
                closeSerialPort();
                return RequestResult.createRespErrJson("ABORT_RESP", ERR_STATUS_OPENCOM);
            }

            int second = abortTimeout / 1000;
            DateTime preDateTime = DateTime.Now;
            bool timeoutFlag = false;
            while (!timeoutFlag)
            {
                DateTime dateTime = DateTime.Now;
                TimeSpan ts = dateTime - preDateTime;
                if (ts.TotalSeconds > second)
                    timeoutFlag = true;
                else
                {
                    //add for 2.4.1
                    if (!isSending && !isGetACK)
                        resendReqMsg();

                    if (isReadyBack)
                    {
                        if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                        {
                            // The port is closed after the reply only while some request holds
                            // ifBusy; called on its own, the abort leaves the port open.
                            if(ifBusy)
                                closeSerialPort();
                            return currResultJsonStr;
                        }
                    }
                }
            }

            Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
            // On timeout the port is closed whatever ifBusy says.
            closeSerialPort();
            return RequestResult.createRespErrJson("ABORT_RESP", ERR_STATUS_TIMEOUT);
        }

        /// <summary>
        /// 重打印请求
        /// </summary>
        /// <param name="txnId">交易id</param>
        /// <param name="timeout"> 超时时间 单位：毫秒</param>
        /// <returns></returns>
        public string sendReprintRequest(string txnId, string timeout)
        {
            //add for 2.4.1
            int timeoutMs = 0;
            // Reprint for txnId with the body from toJsonForReprint and errors under PRINT_RESP;
            // unlike requestRetrieval, a null or blank txnId is not rejected here but passed to
            // the builder.
            if (timeout != null && !timeout.Equals(String.Empty))
            {
                try
                {
                    timeoutMs = int.Parse(timeout);
                    if (timeoutMs < 2 * 60 * 1000)
                        timeout = "" + 2 * 60 * 1000;
                    else if (timeoutMs > 5 * 60 * 1000)
                        timeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    timeout = "" + 2 * 60 * 1000;
                }
            }
            else
                timeout = "" + 2 * 60 * 1000;

            timeoutMs = int.Parse(timeout);
            if (ifBusy)
                return RequestResult.createRespErrJson("PRINT_RESP", ERR_STATUS_BUSY);
            else
            {
                ifBusy = true;

                sendTime = 0;

                //add for 2.4.1
                isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;

                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {
                    currReqByteArr = packReqMsg(RequestResult.toJsonForReprint(txnId));
                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("PRINT_RESP", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                    sendReqMsg();
                }
                else {
                    ifBusy = false;
                    closeSerialPort();
                    return RequestResult.createRespErrJson("PRINT_RESP", ERR_STATUS_OPENCOM);
                }

                int second = timeoutMs / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            closeSerialPort();
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                }

                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                ifBusy = false;
                return RequestResult.createRespErrJson("PRINT_RESP", ERR_STATUS_TIMEOUT);
            }
        }

        /// <summary>
        /// 批量汇总查询
        /// </summary>
        /// <param name="dsettleDate">结算日期</param>
        /// <param name="timeout">超时时间</param>
        /// <returns></returns>
        public string sendBatchEnquiryRequest(string dsettleDate, string timeout)
        {
            //add for 2.4.1
            int timeoutMs = 0;
            // Batch enquiry for dsettleDate with the body from toJsonForBatchEnquiry and errors
            // under BATCH_ENQUIRY; dsettleDate goes to the builder unchecked.
            if (timeout != null && !timeout.Equals(String.Empty))
            {
                try
                {
                    timeoutMs = int.Parse(timeout);
                    if (timeoutMs < 2 * 60 * 1000)
                        timeout = "" + 2 * 60 * 1000;
                    else if (timeoutMs > 5 * 60 * 1000)
                        timeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    timeout = "" + 2 * 60 * 1000;
                }
            }
            else
                timeout = "" + 2 * 60 * 1000;

            timeoutMs = int.Parse(timeout);
            if (ifBusy)
                return RequestResult.createRespErrJson("BATCH_ENQUIRY", ERR_STATUS_BUSY);
            else
            {
                ifBusy = true;

                sendTime = 0;

                //add for 2.4.1
                isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;

                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {
                    currReqByteArr = packReqMsg(RequestResult.toJsonForBatchEnquiry(dsettleDate));
                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("BATCH_ENQUIRY", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                    sendReqMsg();
                }
                else {
                    ifBusy = false;
                    closeSerialPort();
                    return RequestResult.createRespErrJson("BATCH_ENQUIRY", ERR_STATUS_OPENCOM);
                }

                int second = timeoutMs / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            closeSerialPort();
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                }

                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                ifBusy = false;
                return RequestResult.createRespErrJson("BATCH_ENQUIRY", ERR_STATUS_TIMEOUT);
            }
        }

        /// <summary>
        /// 交易查询
        /// </summary>
        /// <param name="dbatchId">批次号</param>
        /// <param name="timeout">超时时间</param>
        /// <returns></returns>
        public string sendSettleEnquiryRequest(string dbatchId, string timeout)
        {
            //add for 2.4.1
            int timeoutMs = 0;
            // Enquiry keyed by dbatchId through toJsonForSettleEnquiry, errors under
            // SETTLE_ENQUIRY; the flow matches the settlement, including the port left open on
            // timeout.
            if (timeout != null && !timeout.Equals(String.Empty))
            {
                try
                {
                    timeoutMs = int.Parse(timeout);
                    if (timeoutMs < 2 * 60 * 1000)
                        timeout = "" + 2 * 60 * 1000;
                    else if (timeoutMs > 5 * 60 * 1000)
                        timeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    timeout = "" + 2 * 60 * 1000;
                }
            }
            else
                timeout = "" + 2 * 60 * 1000;

            timeoutMs = int.Parse(timeout);
            if (ifBusy)
                return RequestResult.createRespErrJson("SETTLE_ENQUIRY", ERR_STATUS_BUSY);
            else
            {
                ifBusy = true;

                sendTime = 0;

                //add for 2.4.1
                isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;

                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {
                    currReqByteArr = packReqMsg(RequestResult.toJsonForSettleEnquiry(dbatchId));
                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("SETTLE_ENQUIRY", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                    sendReqMsg();
                }
                else {
                    ifBusy = false;
                    closeSerialPort();
                    return RequestResult.createRespErrJson("SETTLE_ENQUIRY", ERR_STATUS_OPENCOM);
                }

                int second = timeoutMs / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            closeSerialPort();
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                }

                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                ifBusy = false;
                return RequestResult.createRespErrJson("SETTLE_ENQUIRY", ERR_STATUS_TIMEOUT);
            }
        }

        /// <summary>
        /// 汇总查询
        /// </summary>
        /// <param name="period">时间段</param>
        /// <returns></returns>
        public string sendSummaryEnquiryRequest(string period,string timeout)
        {
            //add for 2.4.1
            int timeoutMs = 0;
            // Summary enquiry for period through toJsonForSummaryEnquiry, errors under
            // SUMMARY_ENQUIRY; timeout is clamped and used as in the other single-phase requests.
            if (timeout != null && !timeout.Equals(String.Empty))
            {
                try
                {
                    timeoutMs = int.Parse(timeout);
                    if (timeoutMs < 2 * 60 * 1000)
                        timeout = "" + 2 * 60 * 1000;
                    else if (timeoutMs > 5 * 60 * 1000)
                        timeout = "" + 5 * 60 * 1000;
                }
                catch
                {
                    timeout = "" + 2 * 60 * 1000;
                }
            }
            else
                timeout = "" + 2 * 60 * 1000;

            timeoutMs = int.Parse(timeout);
            if (ifBusy)
                return RequestResult.createRespErrJson("SUMMARY_ENQUIRY", ERR_STATUS_BUSY);
            else
            {
                ifBusy = true;

                sendTime = 0;

                //add for 2.4.1
                isSending = false;
                mRecvTimes = 0;
                isReadyBack = false;
                currReqByteArr = null;
                currResultJsonStr = null;

                //add for 2.4.1
                isGetACK = false;

                if (openSerialPort())
                {
                    currReqByteArr = packReqMsg(RequestResult.toJsonForSummaryEnquiry(period));
                    if (currReqByteArr == null || currReqByteArr.Length == 0)
                    {
                        closeSerialPort();
                        ifBusy = false;
                        return RequestResult.createRespErrJson("SUMMARY_ENQUIRY", ERR_STATUS_PARAM);
                    }
                    Console.WriteLine("currReqByteArr = " + currReqByteArr);
                    Console.WriteLine("currReqByteArr.Length = " + currReqByteArr.Length);
                    sendReqMsg();
                }
                else {
                    ifBusy = false;
                    closeSerialPort();
                    return RequestResult.createRespErrJson("SUMMARY_ENQUIRY", ERR_STATUS_OPENCOM);
                }

                int second = timeoutMs / 1000;
                DateTime preDateTime = DateTime.Now;
                bool timeoutFlag = false;
                while (!timeoutFlag)
                {
                    DateTime dateTime = DateTime.Now;
                    TimeSpan ts = dateTime - preDateTime;
                    if (ts.TotalSeconds > second)
                        timeoutFlag = true;
                    else
                    {
                        //add for 2.4.1
                        if (!isSending && !isGetACK)
                            resendReqMsg();

                        if (isReadyBack)
                        {
                            closeSerialPort();
                            if (currResultJsonStr != null && !"".Equals(currResultJsonStr))
                            {
                                ifBusy = false;
                                return currResultJsonStr;
                            }
                        }
                    }
                }

                Console.WriteLine("Timeout return : " + DateTime.Now.ToString());
                ifBusy = false;
                return RequestResult.createRespErrJson("SUMMARY_ENQUIRY", ERR_STATUS_TIMEOUT);
            }
        }

        /// <summary>
        /// Closes only an open port and keeps the SerialPort object for reuse; an exception from
        /// Close is logged and swallowed.
        /// </summary>
        private void closeSerialPort()
        {
            if (serialPort1 != null && serialPort1.IsOpen)
            {
                Console.WriteLine("SerialPort Close ");
                try
                {
                    serialPort1.Close();
                }
                catch (System.Exception e2)
                {
                    Console.WriteLine("Exception = " + e2);
                }
            }
        }

        /// <summary>
        /// An already open port is returned as is, without its settings being touched, so new
        /// values stored by a later initN5Core take effect only after a close.
        /// </summary>
        private bool openSerialPort()
        {
            if (serialPort1 != null && serialPort1.IsOpen)
            {
                return true;
            }

            Console.WriteLine("portName = " + portName + ", baudRate = " + baudRate
                    + ", dataBits = " + dataBits + ", stopBits = " + stopBits + ", parity = " + parity);
            // When ObjectUtil.isNull flags any setting, no port is created or opened; initN5Core
            // replaces null or empty arguments with defaults before storing them.
            if (ObjectUtil.isNull(portName)
                    || ObjectUtil.isNull(baudRate)
                    || ObjectUtil.isNull(dataBits)
                    || ObjectUtil.isNull(stopBits)
                    || ObjectUtil.isNull(parity))
            {
                Console.WriteLine("No config data.");
                return false;
            }


            try
            {
                if (serialPort1 == null)
                    serialPort1 = new SerialPort();

                serialPort1.PortName = portName;
                Console.WriteLine("serialPort1.PortName = " + serialPort1.PortName);
                // Convert.ToInt32 and Enum.Parse throw on text such as "fast" or "one", since
                // Enum.Parse is case-sensitive here; the catch below turns that into false.
                serialPort1.BaudRate = System.Convert.ToInt32(baudRate);
                serialPort1.DataBits = System.Convert.ToInt32(dataBits);
                serialPort1.StopBits = (StopBits)Enum.Parse(typeof(StopBits), stopBits);
                serialPort1.Parity = (Parity)Enum.Parse(typeof(Parity), parity);

                // A threshold of 1 raises DataReceived as soon as any byte is buffered, so one
                // frame can arrive over several events that m_DataReceived joins in
                // mTotalRecvResult.
                serialPort1.ReceivedBytesThreshold = 1;
                serialPort1.DataReceived += new SerialDataReceivedEventHandler(m_DataReceived);

           
                if (!serialPort1.IsOpen)
                {
                    serialPort1.Open();
                }

                return true;
            }
            catch (System.Exception e2)
            {
                Console.WriteLine("Exception = " + e2);
                // Dropping the object means the next open starts from a new SerialPort.
                serialPort1 = null;
                return false;
            }
        }

        /// <summary>
        /// Runs on the SerialPort event thread for each arriving chunk. A first chunk starting with
        /// 0x06 is taken as an ACK and any chunk starting with 0x15 as a NAK that triggers a
        /// resend; other chunks are joined until one ends with ETX or ETX plus one byte, and the
        /// frame is then checked for length and LRC, answered with ACK or NAK, and handed to
        /// onMsgReceived when valid.
        /// </summary>
        private void m_DataReceived(object sender, SerialDataReceivedEventArgs eventArgs)
        {
            Console.WriteLine("****** m_DataReceived *******");
            try
            {
                if (serialPort1.IsOpen)
                {
                    // Reads exactly what is buffered now; the rest of a frame arrives in later
                    // events.
                    int recvCount = serialPort1.BytesToRead;
                    Console.WriteLine("recvCount = " + recvCount);
                    if (recvCount > 0)
                    {
                        mRecvTimes++;
                        Console.WriteLine("mRecvTimes = " + mRecvTimes);
                        byte[] recvResult = new byte[recvCount];
                        serialPort1.Read(recvResult, 0, recvCount);
                        Console.WriteLine("**********recvResult.Length = " + recvResult.Length);
                        // Logs each byte as a decimal number padded to at least two digits, so 2
                        // logs as 02 and 123 as 123; this is not hex.
                        StringBuilder temStr = new StringBuilder();
                        for (int i = 0; i < recvResult.Length; i++)
                        {
                            if (recvResult[i].ToString().Length == 1)
                            {
                                temStr.Append("0");
                            }
                            temStr.Append(recvResult[i].ToString());
                        }
                        Console.WriteLine("**********recvResult = " + temStr.ToString());
                        mTotalRecvCount = mTotalRecvCount + recvCount;
                        Console.WriteLine("mTotalRecvCount = " + mTotalRecvCount);

                        //change for 2.4.1
                        if (recvResult[0] == 6 && mRecvTimes == 1)
                        {
                            // isGetACK stops the waiting loop from calling resendReqMsg once
                            // isSending is cleared below, and zeroing sendTime restarts the write
                            // count; the ACK byte itself is not stored.
                            isGetACK = true;
                            Console.WriteLine("ACK!");

                            reset();
                            //add for 2.4.1
                            if (isSending)
                            {
                                sendTime = 0;
                                isSending = false;
                            }
                            return;
                        }
                        else if (recvResult[0] == 21)
                        {
                            // The partial receive state is dropped, and resendReqMsg writes
                            // currReqByteArr again while sendTime is at most 3.
                            Console.WriteLine("NAK!");

                            reset();
                            resendReqMsg();
                            return;
                        }
                        else if (mRecvTimes == 1)
                        {   //first receive msg, should check data start
                            // The first chunk of a frame must begin with STX 0x02; otherwise a NAK
                            // is sent and the chunk dropped.
                            if (recvResult[0] == 0x02)
                            {
                                Console.WriteLine("STX found!");
                            }
                            else
                            {
                                Console.WriteLine("STX not found!");
                                sendNak();
                                reset();
                                return;
                            }
                        }

                        // The frame counts as complete when at least 5 bytes have arrived, which
                        // is STX, two length bytes, ETX and LRC for an empty body, and this chunk
                        // ends with ETX or with ETX followed by one byte taken as the LRC.
                        if (mTotalRecvCount > 4 && (recvResult[recvCount - 1] == 0x03 || ((recvCount > 1) && (recvResult[recvCount - 2] == 0x03))))
                        {
                            // ETX as the last byte means the LRC is still outstanding, so one more
                            // byte is read straight from the port. If it is not there yet,
                            // lastMsgLen is 0, the total stays one short, and the length check
                            // below answers with a NAK.
                            if (recvResult[recvCount - 1] == 0x03)
                            {
                                Console.WriteLine("ETX found but has no LRC!");
                                Array.Copy(recvResult, 0, mTotalRecvResult, mRecvIndex, recvCount);
                                mRecvIndex += recvCount;

                                byte[] lastMsg = new byte[1];
                                int lastMsgLen = readFromSerialPort(lastMsg);
                                if (lastMsgLen > 0)
                                {
                                    mRecvTimes++;
                                    mTotalRecvCount += lastMsgLen;
                                    Console.WriteLine("LRC found!");
                                    Console.WriteLine("Total receive times is " + mRecvTimes);
                                    Array.Copy(lastMsg, 0, mTotalRecvResult, mRecvIndex, lastMsgLen);
                                }
                            }
                            else if (recvCount > 1 && recvResult[recvCount - 2] == 0x03)
                            {
                                Console.WriteLine("ETX found!");
                                Console.WriteLine("Total receive times is " + mRecvTimes);
                                Array.Copy(recvResult, 0, mTotalRecvResult, mRecvIndex, recvCount);
                            }

                            // The length comes from indexes 1 and 2, turned into a digit string by
                            // Util.bcd2Str and parsed as a decimal number; text int.Parse rejects
                            // leads to a NAK.
                            byte[] lenArray = new byte[]{
                                        mTotalRecvResult[1], mTotalRecvResult[2]
                                    };
                            int msgLen = 0;

                            string lenStr = Util.bcd2Str(lenArray);
                            Console.WriteLine("Length string is [" + lenStr + "]");
                            try
                            {
                                msgLen = int.Parse(lenStr);
                            }
                            catch (System.Exception e)
                            {
                                Console.WriteLine("Msg length format has error : " + e);
                                sendNak();
                                reset();
                                return;
                            }

                            // The body length must equal the total bytes minus the 5 framing
                            // bytes: a 30-byte frame needs a header length of 25.
                            if (msgLen != (mTotalRecvCount - 5))
                            {
                                Console.WriteLine("Length not match! length = "
                                        + msgLen + ", mTotalRecvCount = " + mTotalRecvCount);
                                Console.WriteLine("msg: " + Encoding.Default.GetString(mTotalRecvResult));

                                sendNak();
                                reset();
                                return;
                            }

                            byte[] msgArray = new byte[msgLen];
                            // Copies the body, which starts after STX and the two length bytes.
                            for (int i = 3; i < (msgLen + 3); i++)
                            {
                                msgArray[i - 3] = mTotalRecvResult[i];
                            }

                            // The LRC sits after the body and its ETX, at index 4 + msgLen; for a
                            // 25-byte body that is index 29, the last byte of a 30-byte frame.
                            byte msgLRC = mTotalRecvResult[4 + msgLen];

                            // The LRC is checked over msgLen + 3 bytes from index 1: the length
                            // bytes, body and ETX without STX, the same span packReqMsg covers
                            // when sending.
                            byte[] msgBuf = new byte[1 + lenArray.Length + msgArray.Length];
                            Array.Copy(mTotalRecvResult, 1, msgBuf, 0, msgBuf.Length);
                            byte lrc = ObjectUtil.lrc(msgBuf);
                            if (lrc == msgLRC)
                            {
                                Console.WriteLine("Check LRC success! LRC is [" + Util.desToHex(new byte[] { lrc }) + "]");
                                // The ACK is written before the reply is published; the body is
                                // then decoded as UTF-8.
                                sendAck();

                                //do with msg
                                string msgReceived = System.Text.Encoding.UTF8.GetString(msgArray);

                                onMsgReceived(msgReceived);
                                reset();
                                return;
                            }
                            else
                            {
                                Console.WriteLine("Check LRC failed! LRC is [" + Util.desToHex(new byte[] { lrc }) + "]");
                                sendNak();
                                reset();
                                return;
                            }
                        }
                        else
                        {
                            // No end marker yet: the chunk is appended at mRecvIndex, and the
                            // handler pauses 100 ms on the event thread before returning.
                            Console.WriteLine("ETX not found!");
                            Array.Copy(recvResult, 0, mTotalRecvResult, mRecvIndex, recvCount);
                            mRecvIndex += recvCount;
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }
            }
            catch
            {//release
            }
        }

        /// <summary>
        /// Drops any partial frame and restarts chunk counting with a new 10000-byte buffer;
        /// isReadyBack, isSending, isGetACK and sendTime are left as they are.
        /// </summary>
        private void reset()
        {
            mTotalRecvResult = new byte[10000];//由于终端存在较大字符串，此处建议直接为10000
            mTotalRecvCount = 0;
            mRecvIndex = 0;
            mRecvTimes = 0;
        }

        /// <summary>
        /// Used only for the single ACK and NAK bytes; it reopens a closed port with its current
        /// settings and swallows any write error, so a lost ACK or NAK is not reported.
        /// </summary>
        private void sendToSerialPort(byte[] msg)
        {
            try
            {
                if (!serialPort1.IsOpen)
                {
                    serialPort1.Open();
                }
                serialPort1.Write(msg, 0, msg.Length);
            }
            catch
            {//release
            }
        }

        /// <summary>
        /// Either ends the wait or writes again: when nothing is in flight, or after four writes
        /// with sendTime above 3, it only raises isReadyBack, and the waiting loops return only if
        /// a reply text is already stored.
        /// </summary>
        private void resendReqMsg()
        {
            Console.WriteLine("Execute resendReqMsg!");
            if (!isSending || sendTime > 3)
            {
                isReadyBack = true;
            }
            else
                sendReqMsg();

        }

        /// <summary>
        /// 0x06 acknowledges a valid frame and the 0x15 below rejects one; both go out as single
        /// bytes outside any frame.
        /// </summary>
        private void sendAck()
        {
            Console.WriteLine("Execute sendAck!");
            sendToSerialPort(new byte[] { 0x06 });

        }

        private void sendNak()
        {
            Console.WriteLine("Execute sendNak!");
            sendToSerialPort(new byte[] { 0x15 });
        }

        /// <summary>
        /// isSending is set before the write, so even a failed write counts as in flight and as one
        /// of the four attempts; the failure is only logged.
        /// </summary>
        private void sendReqMsg()
        {
            try
            {
                sendTime++;

                Console.WriteLine("serialPort1 Write start ");
                //add for 2.4.1
                isSending = true;
                serialPort1.Write(currReqByteArr, 0, currReqByteArr.Length);
            }
            catch (System.Exception ee)
            {
                Console.WriteLine("error:" + ee.Message);
            }
            Console.WriteLine("serialPort1 Write end ");
        }

        /// <summary>
        /// Frames reqJson for the terminal as STX, two BCD length bytes, the body in
        /// Encoding.Default, ETX and LRC. For a 25-byte body the length digits are "0025", the
        /// frame is 30 bytes, and the LRC covers 28 of them: the two length bytes, the body and
        /// ETX.
        /// </summary>
        private byte[] packReqMsg(string reqJson)
        {
            Console.WriteLine("packReqMsg -> " + reqJson);
            byte[] bodyArr = System.Text.Encoding.Default.GetBytes(reqJson);

            int bodyLen = bodyArr.Length;

            string lenStr = (bodyLen.ToString()).PadLeft(4, '0');

            // str2Bcd is expected to pack "0123" into the two bytes 0x01 0x23. Only the first
            // two bytes are used.
            byte[] lenArr = ObjectUtil.str2Bcd(lenStr);

            // tempArr holds STX, length and body; the final array gets those plus ETX and the LRC
            // in its last two slots.
            byte[] tempArr = new byte[bodyArr.Length + 1 + 2];
            tempArr[0] = 0x02;
            tempArr[1] = lenArr[0];
            tempArr[2] = lenArr[1];
            Array.Copy(bodyArr, 0, tempArr, 3, bodyArr.Length);

            byte[] temp = new byte[bodyArr.Length + 1 + 2];//计算LRC，没有开始符和校验位置0，结束符置3
            temp[0] = lenArr[0];
            temp[1] = lenArr[1];
            Array.Copy(bodyArr, 0, temp, 2, bodyArr.Length);
            temp[temp.Length - 1] = 0x03;

            byte lrc = ObjectUtil.lrc(temp);

            byte[] msg = new byte[bodyArr.Length + 5];
            Array.Copy(tempArr, 0, msg, 0, tempArr.Length);
            msg[msg.Length - 2] = 0x03;
            msg[msg.Length - 1] = lrc;

            // Debug dump in the same padded decimal style as in m_DataReceived.
            StringBuilder tempStr2 = new StringBuilder();
            for (int i = 0; i < msg.Length; i++)
            {
                if (msg[i].ToString().Length == 1)
                {
                    tempStr2.Append("0");
                }
                tempStr2.Append(msg[i].ToString());
            }

            Console.WriteLine("finalMsg = " + tempStr2.ToString());

            return msg;
        }

        /// <summary>
        /// Reads without blocking: returns 0 when nothing is buffered, otherwise copies every
        /// buffered byte into msg, which must therefore be at least BytesToRead long.
        /// </summary>
        private int readFromSerialPort(byte[] msg)
        {
            Console.WriteLine("Execute readFromSerialPort!");
            int recvCount = serialPort1.BytesToRead;

            if (recvCount > 0)
            {
                byte[] recvResult = new byte[recvCount];
                serialPort1.Read(recvResult, 0, recvCount);

                Array.Copy(recvResult, 0, msg, 0, recvCount);
            }
            return recvCount;
        }


        /// <summary>
        /// The only place a reply enters the shared state; it runs on the receive thread, and the
        /// waiting request picks the value up on its next loop pass.
        /// </summary>
        private void onMsgReceived(string msgReceived)
        {
            Console.WriteLine("msgReceived = " + msgReceived);
            currResultJsonStr = msgReceived;

            isReadyBack = true;
        }
    }


}
