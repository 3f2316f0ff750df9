using System;
using System.Text;

namespace n5coredll{
    //////
    // This class contains the status value returned when the app calls a core API method.
    //////
    public class RequestResult
    {
        
        /// <summary>
        /// Key compared case-sensitively against each key in the reply; a reply that spells it
        /// differently leaves Status null.
        /// </summary>
        private static string STATUS = "STATUS";
        

        /// <summary>
        /// Stays null until a reply carrying a STATUS key is parsed or the status constructor is
        /// used.
        /// </summary>
        private string status = null;

        public String Status { get { return status; } }

        private void setStatus(string pStatus)
        {
            this.status = pStatus;
        }


        //////
        // Constructor
        //////
        public RequestResult()
        {
        }

        //////
        // constructor with status
        //////
        public RequestResult(string pStatus)
        {
            setStatus(pStatus);
        }


        //////
        // Converts to request echo command in JSON string format
        //////
        public static string toJsonForLinkTest()
        {
            // The echo command carries only the event name, so the terminal is asked to answer and
            // nothing else.
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"EVENT_NAME\"");
            sb.Append(":");
            sb.Append("\"ECHO\"");
            sb.Append("}");
            return sb.ToString();
        }

        ///////
        // Converts to request settlement command in JSON string format
        ///////
        public static string toJsonForSettlement()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"EVENT_NAME\"");
            sb.Append(":");
            sb.Append("\"SETTLE\"");
            sb.Append("}");
            return sb.ToString();
        }

        ///////
        // Converts to request for device information command in JSON string format
        ///////
        public static string toJsonGetInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"EVENT_NAME\"");
            sb.Append(":");
            sb.Append("\"GETDEVICEINFO\"");
            sb.Append(",");
            // The device info request names the payment app, here "CC", so the terminal reports on
            // that app.
            sb.Append("\"PAYMENT_APP_ID\"");
            sb.Append(":");
            sb.Append("\"CC\"");
            sb.Append("}");
            return sb.ToString();
        }

        ///////
        // Converts to request checkupdate in JSON string format
        ///////
        public static string toCheckUpdate()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"EVENT_NAME\"");
            sb.Append(":");
            sb.Append("\"CHECKUPDATE\"");
            sb.Append("}");
            return sb.ToString();
        }

        ///////
        // Converts to request executeUpdate  in JSON string format
        ///////        
        public static string toExecuteUpdate()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"EVENT_NAME\"");
            sb.Append(":");
            sb.Append("\"EXECUTEUPDATE\"");
            sb.Append("}");
            return sb.ToString();
        }

        ///////
        // Converts to request downloadParam in JSON string format
        ///////
        public static string toJsonParam()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"EVENT_NAME\"");
            sb.Append(":");
            sb.Append("\"PARAM\"");
            sb.Append(",");
            // The parameter download request names the same "CC" payment app as the device info
            // request.
            sb.Append("\"PAYMENT_APP_ID\"");
            sb.Append(":");
            sb.Append("\"CC\"");
            sb.Append("}");
            return sb.ToString();
        }

        ///////
        // Converts to request print command in JSON string format
        ///////
        public static string toJsonForReprint(string txnId)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"EVENT_NAME\"");
            sb.Append(":");
            sb.Append("\"PRINT\"");
            sb.Append(",");
            sb.Append("\"TXN_ID\"");
            sb.Append(":");
            // The id is inserted between quotes as given, with no escaping, so a quote or
            // backslash inside it changes the JSON. A null id becomes an empty string value.
            sb.Append("\"" + txnId + "\"");
            sb.Append(",");
            sb.Append("\"IS_REPRINT\"");
            sb.Append(":");
            // Written as a bare JSON boolean, not a quoted string, unlike every other value in
            // this command.
            sb.Append("true");
            sb.Append("}");
            return sb.ToString();
        }

        ///////
        // Converts to request abort command in JSON string format
        ///////        
        public static string toJsonForAbort()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"EVENT_NAME\"");
            sb.Append(":");
            sb.Append("\"ABORT\"");
            sb.Append("}");
            return sb.ToString();
        }

        ///////
        // Converts to request scan command in JSON string format
        ///////        
        public static string toJsonForScan()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"EVENT_NAME\"");
            sb.Append(":");
            sb.Append("\"SCAN\"");
            sb.Append("}");
            return sb.ToString();
        }

        ///////
        // Converts to request read card nfc command in JSON string format
        ///////
        public static string toJsonForReadCardNFC()
        {
      
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"EVENT_NAME\"");
            sb.Append(":");
            sb.Append("\"READ_CARD\"");
            sb.Append("}");
            return sb.ToString();
        }

        ///////
        // Converts to request add point command in JSON string format
        ///////        
        public static string toJsonForAddPoint(string inputTxnId, decimal txnAmt)
        {
            // The amount is appended by decimal's own ToString under the invariant culture and
            // stays unquoted, so it goes out as a JSON number. Decimal keeps its scale, so 12.50m is
            // sent as 12.50, not 12.5.
            string json = "{\"EVENT_NAME\":\"ADD_POINT\",\"TXN_ID\":\"" + inputTxnId + "\",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
            return json;
        }

        ///////
        // Converts to request create order command in JSON string format
        ///////
        public static string toJsonForCreateOrder(string inputTxnId, decimal txnAmt, string paymentType)
        {
            // The amount is unquoted as in the add point command; the payment app id is always
            // "QRC" here, unlike the "CC" used for device info and parameters.
            string json = "{\"EVENT_NAME\":\"CREATE_ORDER\",\"TXN_ID\":\"" + inputTxnId + "\",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"PAYMENT_TYPE\":\"" + paymentType + "\",\"PAYMENT_APP_ID\":\"QRC\"}";
            return json;
        }

        ///////
        // Converts to request batch enquiry command in JSON string format
        ///////        
        public static string toJsonForBatchEnquiry(string settleDate)
        {
            // The date string is sent as given; its format is whatever the caller passes.
            string json = "{\"EVENT_NAME\":\"BATCH_ENQUIRY\",\"SETTLE_DATE\":\"" + settleDate + "\"}";
            return json;
        }

        ///////
        // Converts to request settle enquiry command in JSON string format
        ///////       
        public static string toJsonForSettleEnquiry(string batchId)
        {
            string json = "{\"EVENT_NAME\":\"SETTLE_ENQUIRY\",\"BATCH_ID\":\"" + batchId + "\"}";
            return json;
        }

        ///////
        // Converts to request summary enquiry command in JSON string format
        ///////
        public static string toJsonForSummaryEnquiry(string period)
        {
            // The period is passed through as one string, so the caller must already have joined
            // start and end into the form the terminal expects.
            string json = "{\"EVENT_NAME\":\"SUMMARY_ENQUIRY\",\"TXN_DATE_START_TO_END\":\"" + period + "\"}";
            return json;
        }

        ///////
        // Converts to request health check command in JSON string format
        ///////
        public static string toJsonHealthCheck()
        {
            string json = "{\"EVENT_NAME\":\"HEALTH_CHECK\"}";
            return json;
        }



        ///////
        // Converts to create RequestResult Object
        ///////
        public static RequestResult toReqResultFromJsonMsg(string jsonMsg)
        {
            // check jsonMsg is a json object
            if (null == jsonMsg || !jsonMsg.StartsWith("{") || !jsonMsg.EndsWith("}"))
            {
                // Null, or anything not both starting with "{" and ending with "}", gives null
                // rather than an empty result, so callers must check for null.
                return null;
            }
            int length = jsonMsg.Length;
            // remove "{" and "}"
            jsonMsg = jsonMsg.Substring(0, length - 1);
            // Taken together, these two calls strip one character from each end;
            // "{\"STATUS\":\"OK\"}" becomes "\"STATUS\":\"OK\"".
            jsonMsg = jsonMsg.Substring(1, length - 2);
            // break up key:value by the commas outside quoted strings
            string[] jsonMsgArry = ObjectUtil.splitJsonPairs(jsonMsg);
            // break up key:value by colon
            string[] jsonMsgChunk = null;
            string key = null, val = null;
            // set response param to RequestResult object
            RequestResult reqResult = new RequestResult();
            for (int i = 0; i < jsonMsgArry.Length; i++)
            {
                // Splitting on those commas and then the first colon reads only flat objects; the
                // text before the first colon is the key and the rest is the value. A chunk with
                // no colon, such as the empty inner text of "{}", is not among the pairs.
                jsonMsgChunk = jsonMsgArry[i].Split(new char[] { ':' }, 2);
                // Quotes become spaces and Trim removes them at the ends; quotes inside a key or
                // value turn into inner spaces.
                key = jsonMsgChunk[0].Replace('\"', ' ').Trim();
                val = jsonMsgChunk[1].Replace('\"', ' ').Trim();
                if (STATUS.Equals(key))
                {
                    // If STATUS appears more than once, the last one wins.
                    reqResult.setStatus(val);
                }
            }
            return reqResult;

        }


        ///////
        // Convert error json response message to JSON string format 
        ///////
        public static string createRespErrJson(string eventName, string status)
        {
            // Both values are inserted without escaping, so they must not contain quotes.
            string resultJson = "{\"EVENT_NAME\":\"" + eventName + "\",\"STATUS\":\"" + status + "\"}";
            return resultJson;
        }


    }
}
