/*
 * Builds the retrieval request as JSON text and turns a flat JSON response into a RetrievalResult
 * holding the transaction's fields. toJsonForRetrieval checks the id and concatenates it into a
 * fixed template. toRetrievalResultFromJsonMsg strips the outer braces, splits the body into pairs
 * with ObjectUtil.splitJsonPairs, cuts each pair at its first colon, and strips quotes from key
 * and value. It then matches the key against the key-name constants and calls the matching private
 * setter. Enum fields go through ObjectUtil converters, TXN_AMT and TIPS are parsed to decimal,
 * and all other values are stored as the trimmed text.
 */
using System;

namespace n5coredll
{
    /// <summary>
    /// Holds one parsed response. A field whose key never appears keeps its default: null for
    /// strings, 0 for the decimals, and the zero value of each enum type. Apart from setEventName,
    /// every setter is private, so the other fields are filled only by the parser or, for status,
    /// by the constructor.
    /// </summary>
    public class RetrievalResult
    {


        /// <summary>
        /// Key names compared with string.Equals, which is ordinal and case-sensitive, so a
        /// response key such as "txn_amt" matches none of them and its value is dropped.
        /// </summary>
        private static string EVENT_NAME = "EVENT_NAME";
        private static string TXN_TYPE = "TXN_TYPE";
        private static string TXN_ID = "TXN_ID";
        private static string STATUS = "STATUS";
        private static string TXN_STATUS = "TXN_STATUS";
        private static string TXN_AMT = "TXN_AMT";
        private static string TIPS = "TIPS";
        private static string PAYMENT_TYPE = "PAYMENT_TYPE";
        private static string RESP_CODE = "RESP_CODE";
        private static string LOYALTY_TYPE = "LOYALTY_TYPE";
        private static string CAMPAIGN_ID = "CAMPAIGN_ID";
        private static string TRACE_NO = "TRACE_NO";
        private static string TXN_DATE = "TXN_DATE";
        private static string TXN_TIME = "TXN_TIME";
        private static string HOST_REF = "HOST_REF";
        private static string COUPON_ID = "COUPON_ID";
        private static string AUTH_CODE = "AUTH_CODE";
        private static string TENDER = "TENDER";
        private static string AUTH_AMT = "AUTH_AMT";
        private static string DISCOUNT = "DISCOUNT";
        private static string LOCAL_CUR = "LOCAL_CUR";
        private static string FOREIGN_CUR = "FOREIGN_CUR";
        private static string FXRATE = "FXRATE";
        private static string FOREIGN_AMT = "FOREIGN_AMT";
        private static string MID = "MID";
        private static string TID = "TID";
        private static string PAN = "PAN";
        private static string EXPIRY_DATE = "EXPIRY_DATE";
        private static string LOYALTY_REF = "LOYALTY_REF";
        private static string AID = "AID";
        private static string ENTRY_MODE = "ENTRY_MODE";
        private static string BATCH_NO = "BATCH_NO";
        private static string TC = "TC";
        private static string APP = "APP";
        private static string ACQUIRER = "ACQUIRER";




        /// <summary>
        /// setEventName is the only public setter, so a caller can replace the event name after
        /// parsing while every other field stays as parsed.
        /// </summary>
        private string eventName = null;
        public void setEventName(string pEventName)
        {
            eventName = pEventName;
        }
        public String EventName { get { return eventName; } }

        private TxnType txnType;
        private void setTxnType(TxnType pTxnType)
        {
            txnType = pTxnType;
        }
        public TxnType TxnType { get { return txnType; } }


        private TxnStatus txnStatus;
        private void setTxnStatus(TxnStatus pTxnStatus)
        {
            txnStatus = pTxnStatus;
        }
        public TxnStatus TxnStatus { get { return txnStatus; } }




        private string tender = null;
        private void setTender(string pTender)
        {
            tender = pTender;
        }

        public String Tender { get { return tender; } }


        /// <summary>
        /// Filled from the TXN_ID key, not from a key with this field's own name.
        /// </summary>
        private string ecrRefTxnId = null;

        private void setEcrRefTxnId(string pEcrRefTxnId)
        {
            ecrRefTxnId = pEcrRefTxnId;
        }
        public String EcrRefTxnId { get { return ecrRefTxnId; } }




        private string status = null;

        public String Status { get { return status; } }

        private void setStatus(string pStatus)
        {
            status = pStatus;
        }




        /// <summary>
        /// Three states are possible: 0 when TXN_AMT is absent, 0.00m when its value is empty, or
        /// the parsed amount. 0 and 0.00m compare equal, but they print differently ("0" versus
        /// "0.00") because decimal keeps its scale.
        /// </summary>
        private decimal txnAmt;
        public decimal TxnAmt { get { return txnAmt; } }
        private void setTxnAmt(decimal pTxnAmt)
        {
            txnAmt = pTxnAmt;
        }




        private decimal tipAmt;
        public decimal TipAmt { get { return tipAmt; } }
        private void setTipAmt(decimal pTipAmt)
        {
            tipAmt = pTipAmt;
        }



        private PaymentType paymentType;
        public PaymentType PaymentType { get { return paymentType; } }
        private void setPaymentType(PaymentType pPaymentType)
        {
            paymentType = pPaymentType;
        }


        private string respCode = null;
        public String RespCode { get { return respCode; } }
        private void setRespCode(string pRespCode)
        {
            respCode = pRespCode;
        }

        private LoyaltyType loyaltyType;
        public LoyaltyType LoyaltyType { get { return loyaltyType; } }
        private void setLoyaltyType(LoyaltyType pLoyaltyType)
        {
            loyaltyType = pLoyaltyType;
        }

        private string campaignId = null;
        public String CampaignId { get { return campaignId; } }
        private void setCampaignId(string pCampaignId)
        {
            campaignId = pCampaignId;
        }

        private string traceNo = null;
        public String TraceNo { get { return traceNo; } }
        private void setTraceNo(string pTraceNo)
        {
            traceNo = pTraceNo;
        }

        private string  txnDate = null;
        public String  TxnDate { get { return txnDate; } }
        private void setTxnDate(string pTxnDate)
        {
            txnDate = pTxnDate;
        }

        private string txnTime = null;
        public String TxnTime { get { return txnTime; } }
        private void setTxnTime(string pTxnTime)
        {
            txnTime = pTxnTime;
        }


        private string hostRef = null;
        public String HostRef { get { return hostRef; } }
        private void setHostRef(string pHostRef)
        {
            hostRef = pHostRef;
        }


        private string couponId = null;
        public String CouponId { get { return couponId; } }
        private void setCouponId(string pCouponId)
        {
            couponId = pCouponId;
        }

        private string authCode = null;
        public String AuthCode { get { return authCode; } }
        private void setAuthCode(string pAuthCode)
        {
            authCode = pAuthCode;
        }

        /// <summary>
        /// AUTH_AMT, DISCOUNT, FXRATE and FOREIGN_AMT are kept as raw text rather than parsed like
        /// TXN_AMT and TIPS. A value in any format is stored as it came and can never throw during
        /// parsing.
        /// </summary>
        private string authAmt = null;
        public String AuthAmt { get { return authAmt; } }
        private void setAuthAmt(string pAuthAmt)
        {
            authAmt = pAuthAmt;
        }

        private string discAmt = null;
        public String DiscAmt { get { return discAmt; } }
        private void setDiscAmt(string pDiscAmt)
        {
            discAmt = pDiscAmt;
        }

        private string localCur = null;
        public String LocalCur { get { return localCur; } }
        private void setLocalCur(string pLocalCur)
        {
            localCur = pLocalCur;
        }

        private string foreignCur = null;
        public String ForeignCur { get { return foreignCur; } }
        private void setForeignCur(string pForeignCur)
        {
            foreignCur = pForeignCur;
        }

        private string fxRate = null;
        public String FxRate { get { return fxRate; } }
        private void setFxRate(string pFxRate)
        {
            fxRate = pFxRate;
        }

        private string foreignAmt = null;
        public String ForeignAmt { get { return foreignAmt; } }
        private void setForeignAmt(string pForeignAmt)
        {
            foreignAmt = pForeignAmt;
        }

        private string mid = null;
        public String Mid { get { return mid; } }
        private void setMid(string pMid)
        {
            mid = pMid;
        }

        private string tid = null;
        public String Tid { get { return tid; } }
        private void setTid(string pTid)
        {
            tid = pTid;
        }

        private string pan = null;
        public String Pan { get { return pan; } }
        private void setPan(string pPan)
        {
            pan = pPan;
        }


        private string expiryDate = null;
        public String ExpiryDate { get { return expiryDate; } }
        private void setExpiryDate(string pExpiryDate)
        {
            expiryDate = pExpiryDate;
        }

        private string loyaltyRef = null;
        public String LoyaltyRef { get { return loyaltyRef; } }
        private void setLoyaltyRef(string pLoyaltyRef)
        {
            loyaltyRef = pLoyaltyRef;
        }

        private string aid = null;
        public String Aid { get { return aid; } }
        private void setAid(string pAid)
        {
            aid = pAid;
        }

        private string entryMode = null;
        public String EntryMode { get { return entryMode; } }
        private void setEntryMode(string pEntryMode)
        {
            entryMode = pEntryMode;
        }

        private string batchNo = null;
        public String BatchNo { get { return batchNo; } }
        private void setBatchNo(string pBatchNo)
        {
            batchNo = pBatchNo;
        }

        private string tc = null;
        public String Tc { get { return tc; } }
        private void setTc(string pTc)
        {
            tc = pTc;
        }

        private string app = null;
        public String App { get { return app; } }
        private void setApp(string pApp)
        {
            app = pApp;
        }

        private string acquirer = null;
        public String Acquirer { get { return acquirer; } }
        private void setAcquirer(string pAcquirer)
        {
            acquirer = pAcquirer;
        }


        //////
        // Constructor
        //////
        public RetrievalResult()
        {
        }

        //////
        // constructor with status
        //////
        public RetrievalResult(string pStatus)
        {
            // Only status is set; every other field keeps its default, as if no response key had
            // matched.
            setStatus(pStatus);
        }





        //////
        // Converts to create retrieval response in JSON string format
        //////
        public static string toJsonForRetrieval(string txnId)
        {

            // json always needs a txn id
            if (null == txnId || "".Equals(txnId))
            {
                // Both null and the empty string are refused. The method writes to the console and
                // returns null rather than throwing, so callers must check the result for null
                // before sending it.
                System.Console.WriteLine("txnId is null ");
                return null;
            }

            
            // create json
            string json = "{\"EVENT_NAME\":\"RETRIEVAL\",\"TXN_ID\":\"" + txnId + "\"}";

            // For txnId "A1" the result is {"EVENT_NAME":"RETRIEVAL","TXN_ID":"A1"}; the id is
            // inserted as given, with no escaping.
            return json;
        }


        ///////
        // Converts to create RetrievalResult Object
        ///////
        public static RetrievalResult toRetrievalResultFromJsonMsg(string jsonMsg)
        {
            // check jsonMsg is a json object
            if (null == jsonMsg || !jsonMsg.StartsWith("{") || !jsonMsg.EndsWith("}"))
            {
                // StartsWith and EndsWith look at the first and last characters only, so text with
                // surrounding whitespace, such as " {...}", returns null, as does any non-object
                // text.
                return null;
            }

            // Length is taken before trimming because both Substring calls below are sized from
            // the original length.
            int length = jsonMsg.Length;
            // remove "{" and "}"
            jsonMsg = jsonMsg.Substring(0, length - 1);
            // The first Substring drops the closing brace; this one skips the opening brace and
            // keeps length-2 characters of what remains. For "{a:1}", length 5 gives "{a:1" and
            // then Substring(1,3) gives "a:1".
            jsonMsg = jsonMsg.Substring(1, length - 2);
            // break up key:value by the commas outside quoted strings
            string[] jsonMsgArry = ObjectUtil.splitJsonPairs(jsonMsg);
            // break up key:value by colon
            string[] jsonMsgChunk = null;
            // Reused on every pass of the loop; each pass overwrites both before they are read.
            string key = null, val = null;
            // set response param to RetrievalResult object
            RetrievalResult retResult = new RetrievalResult();
            // Pairs are handled in message order, so when a key appears twice the later value
            // wins, because its setter simply runs again. Keys that match no constant are skipped
            // without error.
            for (int i = 0; i < jsonMsgArry.Length; i++)
            {
                // Only flat key:value pairs are read, split at the first colon. A piece with no
                // colon, as in "{}" or after a trailing comma, is not among the pairs.
                jsonMsgChunk = jsonMsgArry[i].Split(new char[] { ':' }, 2);
                // Quotes are replaced with spaces and then trimmed rather than removed, so
                // "\"TXN_AMT\"" becomes "TXN_AMT". Quotes inside a value also become spaces, and
                // an unquoted JSON null or true is kept as the text "null" or "true".
                key = jsonMsgChunk[0].Replace('\"', ' ').Trim();
                // Because the split stopped at the first colon, a value that itself holds colons,
                // such as a time "10:15:30", stays whole in this element.
                val = jsonMsgChunk[1].Replace('\"', ' ').Trim();
                // These are separate if statements rather than else-if. Every key is compared
                // against each constant, but the constant strings all differ, so at most one
                // branch runs for a given pair.
                if (EVENT_NAME.Equals(key))
                {
                    retResult.setEventName(val);
                }
                if (TXN_TYPE.Equals(key))
                {
                    // The conversion of the text is left to ObjectUtil.getTxnType; whatever it
                    // returns for an unknown code is stored as is.
                    retResult.setTxnType(ObjectUtil.getTxnType(val));
                }
                if (TXN_ID.Equals(key))
                {
                    retResult.setEcrRefTxnId(val);
                }
                if (STATUS.Equals(key))
                {
                    retResult.setStatus(val);
                }
                if (TXN_STATUS.Equals(key))
                {
                    retResult.setTxnStatus(ObjectUtil.getTxnStatus(val));
                }
               
                if (TXN_AMT.Equals(key))
                {
                    // An empty amount, as in "TXN_AMT":"", is mapped to 0.00m here instead of
                    // reaching Decimal.Parse, which would throw on empty input.
                    if (null== val || "".Equals(val))
                    {
                        retResult.setTxnAmt(0.00m);
                    }
                    else
                    {
                        // AllowDecimalPoint alone permits digits and one decimal point under the
                        // invariant culture, with no sign, exponent or thousands separators;
                        // "12.50" parses, but "-1" or "1,000" throw FormatException.
                        retResult.setTxnAmt(Decimal.Parse(val, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture));
                    }

                }
                // TIPS follows the same path as TXN_AMT, but the result lands in tipAmt.
                if (TIPS.Equals(key))
                {
                    // For string operands, == compares contents in C#, so this test behaves the
                    // same as the Equals check used for TXN_AMT.
                    if ( null== val || ""==val)
                    {
                        retResult.setTipAmt(0.00m);
                    }
                    else
                    {
                        // Same parse rules as TXN_AMT: no sign, no grouping, invariant-culture
                        // decimal point.
                        retResult.setTipAmt(Decimal.Parse(val, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture));
                    }

                }
                // The payment type arrives as text and is turned into the PaymentType enum by
                // ObjectUtil.getPaymentType before it is stored.
                if (PAYMENT_TYPE.Equals(key))
                {
                    retResult.setPaymentType(ObjectUtil.getPaymentType(val));
                }
                if (RESP_CODE.Equals(key))
                {
                    retResult.setRespCode(val);
                }
                if (LOYALTY_TYPE.Equals(key))
                {
                    // Like TXN_TYPE and PAYMENT_TYPE, the loyalty type is converted to its enum;
                    // the remaining keys below are copied as trimmed text.
                    retResult.setLoyaltyType(ObjectUtil.getLoyaltyType(val));
                }
                if (CAMPAIGN_ID.Equals(key))
                {
                    retResult.setCampaignId(val);
                }
                if (TRACE_NO.Equals(key))
                {
                    retResult.setTraceNo(val);
                }
                if (TXN_DATE.Equals(key))
                {
                    retResult.setTxnDate(val);
                }
                if (TXN_TIME.Equals(key))
                {
                    retResult.setTxnTime(val);
                }
                if (HOST_REF.Equals(key))
                {
                    retResult.setHostRef(val);
                }
                if (COUPON_ID.Equals(key))
                {
                    retResult.setCouponId(val);
                }
                if (AUTH_CODE.Equals(key))
                {
                    retResult.setAuthCode(val);
                }
                if (TENDER.Equals(key))
                {
                    retResult.setTender(val);
                }
                if (AUTH_AMT.Equals(key))
                {
                    retResult.setAuthAmt(val);
                }
                if (DISCOUNT.Equals(key))
                {
                    retResult.setDiscAmt(val);
                }
                if (LOCAL_CUR.Equals(key))
                {
                    retResult.setLocalCur(val);
                }
                if (FOREIGN_CUR.Equals(key))
                {
                    retResult.setForeignCur(val);
                }
                if (FXRATE.Equals(key))
                {
                    retResult.setFxRate(val);
                }
                if (FOREIGN_AMT.Equals(key))
                {
                    retResult.setForeignAmt(val);
                }
                if (MID.Equals(key))
                {
                    retResult.setMid(val);
                }
                if (TID.Equals(key))
                {
                    retResult.setTid(val);
                }
                if (PAN.Equals(key))
                {
                    retResult.setPan(val);
                }
                if (EXPIRY_DATE.Equals(key))
                {
                    retResult.setExpiryDate(val);
                }
                if (LOYALTY_REF.Equals(key))
                {
                    retResult.setLoyaltyRef(val);
                }
                if (AID.Equals(key))
                {
                    retResult.setAid(val);
                }
                if (ENTRY_MODE.Equals(key))
                {
                    retResult.setEntryMode(val);
                }
                if (BATCH_NO.Equals(key))
                {
                    retResult.setBatchNo(val);
                }
                // Checking APP before TC does not matter, since each pair matches at most one key
                // name.
                if (APP.Equals(key))
                {
                    retResult.setApp(val);
                }
                if (TC.Equals(key))
                {
                    retResult.setTc(val);
                }
                if (ACQUIRER.Equals(key))
                {
                    retResult.setAcquirer(val);
                }
            }


            // An object is returned even when no key matched, for example for "{}", with every
            // field at its default. A FormatException from Decimal.Parse leaves the method before
            // this point, so the caller gets no partial result.
            return retResult;

        }


    }


}
