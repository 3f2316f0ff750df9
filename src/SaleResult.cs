/*
 * Holds the outcome of a payment and builds the JSON requests for sale, preauth, offline and
 * adjust events. The static toJsonFor methods assemble each request by string concatenation,
 * writing amounts as unquoted invariant-culture numbers and other values as quoted strings.
 * toSaleResultFromJsonMsg works the other way: it strips the outer braces, splits a flat JSON
 * object into key/value pairs, and copies each recognised key into a new instance through private
 * setters. ObjectUtil supplies the pair splitting, enum mapping and payment-app text, and
 * RefundResult.jsonEscape does the escaping.
 */
using System;
namespace n5coredll
{
	public class SaleResult
	{
		/// <summary>
		/// Backing fields for a parsed reply; a key missing from the message leaves its field at
		/// the default, which is null for strings, 0 for the decimals and value 0 of each enum
		/// (PaymentType.VC, LoyaltyType.UP).
		/// </summary>
		private string ecrRefTxnId;
		private string status;
		private decimal txnAmt;
		private decimal tipAmt;
		private PaymentType paymentType;
		private string respCode;
		private LoyaltyType loyaltyType;
		private string campaignId;
		private string traceNo;
		private string txnDate;
		private string txnTime;
		private string hostRef;
		private string couponId;
		private string authCode;
		/// <summary>
		/// Authorised amount, discount, FX rate and foreign amount are kept as the raw text from
		/// the message, unlike TXN_AMT and TIPS, which are parsed to decimal.
		/// </summary>
		private string authAmt;
		private string discAmt;
		private string localCur;
		private string foreignCur;
		private string fxRate;
		private string foreignAmt;
		private string mid;
		private string tid;
		private string pan;
		private string expiryDate;
		private string loyaltyRef;
		private string aid;
		private string entryMode;
		private string batchNo;
		private string tc;
		private string app;
		private string acquirer;
		/// <summary>
		/// Wire key names compared with each parsed key by case-sensitive ordinal Equals, so
		/// "txn_id" would not match TXN_ID.
		/// </summary>
		private static string TXN_ID = "TXN_ID";
		private static string STATUS = "STATUS";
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
		/// The setters are private, so only the parser and the status constructor fill an instance
		/// and callers see read-only values.
		/// </summary>
		private void setEcrRefTxnId(string pEcrRefTxnId) { this.ecrRefTxnId = pEcrRefTxnId; }
		public string EcrRefTxnId { get { return ecrRefTxnId; } }
		public string Status { get { return status; } }
		private void setStatus(string pStatus) { this.status = pStatus; }
		public decimal TxnAmt { get { return txnAmt; } }
		private void setTxnAmt(decimal pTxnAmt) { this.txnAmt = pTxnAmt; }
		public decimal TipAmt { get { return tipAmt; } }
		private void setTipAmt(decimal pTipAmt) { this.tipAmt = pTipAmt; }
		public PaymentType PaymentType { get { return paymentType; } }
		private void setPaymentType(PaymentType pPaymentType) { this.paymentType = pPaymentType; }
		public string RespCode { get { return respCode; } }
		private void setRespCode(string pRespCode) { this.respCode = pRespCode; }
		public LoyaltyType LoyaltyType { get { return loyaltyType; } }
		private void setLoyaltyType(LoyaltyType pLoyaltyType) { this.loyaltyType = pLoyaltyType; }
		public string CampaignId { get { return campaignId; } }
		private void setCampaignId(string pCampaignId) { this.campaignId = pCampaignId; }
		public string TraceNo { get { return traceNo; } }
		private void setTraceNo(string pTraceNo) { this.traceNo = pTraceNo; }
		public string TxnDate { get { return txnDate; } }
		private void setTxnDate(string pTxnDate) { this.txnDate = pTxnDate; }
		public string TxnTime { get { return txnTime; } }
		private void setTxnTime(string pTxnTime) { this.txnTime = pTxnTime; }
		public string HostRef { get { return hostRef; } }
		private void setHostRef(string pHostRef) { this.hostRef = pHostRef; }
		public string CouponId { get { return couponId; } }
		private void setCouponId(string pCouponId) { this.couponId = pCouponId; }
		public string AuthCode { get { return authCode; } }
		private void setAuthCode(string pAuthCode) { this.authCode = pAuthCode; }
		public string AuthAmt { get { return authAmt; } }
		private void setAuthAmt(string pAuthAmt) { this.authAmt = pAuthAmt; }
		public string DiscAmt { get { return discAmt; } }
		private void setDiscAmt(string pDiscAmt) { this.discAmt = pDiscAmt; }
		public string LocalCur { get { return localCur; } }
		private void setLocalCur(string pLocalCur) { this.localCur = pLocalCur; }
		public string ForeignCur { get { return foreignCur; } }
		private void setForeignCur(string pForeignCur) { this.foreignCur = pForeignCur; }
		public string FxRate { get { return fxRate; } }
		private void setFxRate(string pFxRate) { this.fxRate = pFxRate; }
		public string ForeignAmt { get { return foreignAmt; } }
		private void setForeignAmt(string pForeignAmt) { this.foreignAmt = pForeignAmt; }
		/// <summary>
		/// These six values are exposed as methods rather than properties, so callers use getMid(),
		/// getTid(), getPan(), getExpiryDate(), getLoyaltyRef() and getAid().
		/// </summary>
		public string getMid() { return mid; }
		private void setMid(string pMid) { this.mid = pMid; }
		public string getTid() { return tid; }
		private void setTid(string pTid) { this.tid = pTid; }
		public string getPan() { return pan; }
		private void setPan(string pPan) { this.pan = pPan; }
		public string getExpiryDate() { return expiryDate; }
		private void setExpiryDate(string pExpiryDate) {
			this.expiryDate = pExpiryDate;
		}
		public string getLoyaltyRef() { return loyaltyRef; }
		private void setLoyaltyRef(string pLoyaltyRef) { this.loyaltyRef = pLoyaltyRef; }
		public string getAid() { return aid; }
		private void setAid(string pAid) { this.aid = pAid; }
		public string EntryMode { get { return entryMode; } }
		private void setEntryMode(string pEntryMode) { this.entryMode = pEntryMode; }
		public string BatchNo { get { return batchNo; } }
		private void setBatchNo(string pBatchNo) { this.batchNo = pBatchNo; }
		public string Tc { get { return tc; } }
		private void setTc(string pTc) { this.tc = pTc; }
		public string App { get { return app; } }
		private void setApp(string pApp) { this.app = pApp; }
		public string Acquirer { get { return acquirer; } }
		private void setAcquirer(string pAcquirer) { this.acquirer = pAcquirer; }
		/// <summary>
		/// Builds the request by string concatenation. A quote or backslash inside txnId or
		/// qrcValue is escaped.
		/// </summary>
		public static string toJsonForSale(string txnId, decimal txnAmt, decimal tipAmt, PaymentApp appId, string qrcValue)
		{
			// Decimals are written with the invariant culture, so 12.50 stays "12.50" whatever the
			// current culture's decimal separator is.
			string txn = "{\"EVENT_NAME\":\"SALE\",\"PAYMENT_APP_ID\":\""
				+ ObjectUtil.getPaymentAppValue(appId) + "\",\"TXN_ID\":\"" + RefundResult.jsonEscape(txnId) + "\",\"TIPS\":" + tipAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"QRC_VALUE\":\""+RefundResult.jsonEscape(qrcValue)+"\"}";
			// Example: txnId "A1", txnAmt 12.50m, tipAmt 0m and qrcValue "" end in
			// "TXN_ID":"A1","TIPS":0,"TXN_AMT":12.50,"QRC_VALUE":"" because a decimal keeps its
			// scale when formatted.
			return txn;
		}
		/// <summary>
		/// Same as the five-argument overload, with escaped PAN and EXPIRY_DATE members added
		/// between TXN_AMT and QRC_VALUE.
		/// </summary>
		public static string toJsonForSale(string txnId, decimal txnAmt, decimal tipAmt, PaymentApp appId, string qrcValue, string pan, string expDate)
		{
			string txn = "{\"EVENT_NAME\":\"SALE\",\"PAYMENT_APP_ID\":\""
				+ ObjectUtil.getPaymentAppValue(appId) + "\",\"TXN_ID\":\"" + RefundResult.jsonEscape(txnId) + "\",\"TIPS\":" + tipAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"PAN\":\"" + RefundResult.jsonEscape(pan) + "\",\"EXPIRY_DATE\":\"" + RefundResult.jsonEscape(expDate) + "\",\"QRC_VALUE\":\"" + RefundResult.jsonEscape(qrcValue) + "\"}";
			return txn;
		}
		/// <summary>
		/// Builds a PREAUTH request with TXN_ID, TXN_AMT, PAN and EXPIRY_DATE; it has no TIPS or
		/// QRC_VALUE member.
		/// </summary>
		public static string toJsonForPreauth(string txnId, decimal txnAmt, PaymentApp appId, string pan, string expDate)
		{
			string txn = "{\"EVENT_NAME\":\"PREAUTH\",\"PAYMENT_APP_ID\":\""
				+ ObjectUtil.getPaymentAppValue(appId) + "\",\"TXN_ID\":\"" + txnId + "\",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"PAN\":\"" + pan + "\",\"EXPIRY_DATE\":\"" + expDate + "\"}";
			return txn;
		}
		/// <summary>
		/// Builds an OFFLINE request shaped like the PREAUTH one, with an AUTH_CODE member between
		/// TXN_AMT and PAN.
		/// </summary>
		public static string toJsonForOffline(string txnId, decimal txnAmt, PaymentApp appId, string authCode, string pan, string expDate)
		{
			string txn = "{\"EVENT_NAME\":\"OFFLINE\",\"PAYMENT_APP_ID\":\""
				+ ObjectUtil.getPaymentAppValue(appId) + "\",\"TXN_ID\":\"" + txnId + "\",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"AUTH_CODE\":\"" + authCode + "\",\"PAN\":\"" + pan + "\",\"EXPIRY_DATE\":\"" + expDate + "\"}";
			return txn;
		}
		/// <summary>
		/// Sends totals instead of TXN_AMT, both as unquoted invariant-culture numbers, so 100m and
		/// 780.5m appear as 100 and 780.5.
		/// </summary>
		public static string toJsonForAdjust(string txnId, decimal totalAmt, decimal totalForeignAmt, PaymentApp appId)
		{
			string txn = "{\"EVENT_NAME\":\"ADJUST\",\"PAYMENT_APP_ID\":\""
				+ ObjectUtil.getPaymentAppValue(appId) + "\",\"TXN_ID\":\"" + txnId + "\",\"TOTAL_TXN_AMT\":"
				+ totalAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"TOTAL_FOREIGN_AMT\":" + totalForeignAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
			return txn;
		}
		/// <summary>
		/// Leaves every field at its default; the parser starts from this instance.
		/// </summary>
		public SaleResult(){
		}
		/// <summary>
		/// Sets only Status; all other fields stay at their defaults, such as TxnAmt 0 and
		/// PaymentType VC.
		/// </summary>
		public SaleResult(string pStatus)
		{
			setStatus(pStatus);
		}

		/// <summary>
		/// Returns null when jsonMsg is null or does not start with '{' and end with '}' exactly,
		/// so surrounding whitespace also gives null; otherwise it returns a new SaleResult even
		/// when no key matches.
		/// </summary>
		public static SaleResult toSaleResultFromJsonMsg(string jsonMsg)
		{
			if (jsonMsg == null || !jsonMsg.StartsWith("{") || !jsonMsg.EndsWith("}"))
			{
				return null;
			}
			else
			{
				int jsonStrLen = jsonMsg.Length;
				// The two Substring calls drop the closing and then the opening brace: {"A":1} of
				// length 7 becomes {"A":1 and then "A":1.
				jsonMsg = jsonMsg.Substring(0, jsonStrLen - 1);
				jsonMsg = jsonMsg.Substring(1, jsonStrLen - 2);
				// Pairs are split at the commas outside quoted strings, and each key from its value
				// at the first ':'. Nested objects and arrays are not supported.
				string[] jsonKeyValueList = ObjectUtil.splitJsonPairs(jsonMsg);
				string[] keyValue = null;
				string key = null;
				string value = null;
				SaleResult saleResult = new SaleResult();
				for (int i = 0; i < jsonKeyValueList.Length; i++)
				{
					// A split limit of 2 keeps later colons in the value, so "TXN_TIME":"12:30:05"
					// yields 12:30:05; a pair without a colon leaves one element and keyValue[1]
					// throws IndexOutOfRangeException.
					keyValue = jsonKeyValueList[i].Split(new char[] { ':' }, 2);
					// Turning quotes into spaces and trimming removes the surrounding quotes, so
					// "STATUS" becomes STATUS; quotes inside a value become inner spaces that Trim
					// keeps.
					key = keyValue[0].Replace('"', ' ').Trim();
					value = keyValue[1].Replace('"', ' ').Trim();

					// Separate ifs on distinct names mean at most one branch runs per pair;
					// unknown keys are skipped and a repeated key keeps its last value.
					if (TXN_ID.Equals(key))
					{
						saleResult.setEcrRefTxnId(value);
					}
					if (STATUS.Equals(key))
					{
						saleResult.setStatus(value);
					}
					if (TXN_AMT.Equals(key))
					{
						// An empty value gives 0.00; non-numeric text makes decimal.Parse throw
						// FormatException, which ends the whole parse.
						if (value == null || "".Equals(value))
						{
							saleResult.setTxnAmt(0.00m);
						}
						else
						{
							// Unlike TIPS, this Parse uses default number styles, so a thousands
							// separator is accepted here but not for tips.
							saleResult.setTxnAmt(decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
						}
					}
					if (TIPS.Equals(key))
					{
						if (value == null || "".Equals(value))
						{
							saleResult.setTipAmt(0.00m);
						}
						else
						{
							// AllowDecimalPoint alone permits no sign, so a TIPS value of -1
							// throws FormatException while 1.50 parses to 1.50.
							saleResult.setTipAmt(decimal.Parse(value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture));
						}
					}
					if (PAYMENT_TYPE.Equals(key))
					{
						// The text mapped here already has its quotes stripped; the same holds for
						// LOYALTY_TYPE below.
						saleResult.setPaymentType(ObjectUtil.getPaymentType(value));
					}
					if (RESP_CODE.Equals(key))
					{
						saleResult.setRespCode(value);
					}
					if (LOYALTY_TYPE.Equals(key))
					{
						saleResult.setLoyaltyType(ObjectUtil.getLoyaltyType(value));
					}
					if (CAMPAIGN_ID.Equals(key))
					{
						saleResult.setCampaignId(value);
					}
					if (TRACE_NO.Equals(key))
					{
						saleResult.setTraceNo(value);
					}
					if (TXN_DATE.Equals(key))
					{
						saleResult.setTxnDate(value);
					}
					if (TXN_TIME.Equals(key))
					{
						saleResult.setTxnTime(value);
					}
					if (HOST_REF.Equals(key))
					{
						saleResult.setHostRef(value);
					}
					if (COUPON_ID.Equals(key))
					{
						saleResult.setCouponId(value);
					}
					if (AUTH_CODE.Equals(key))
					{
						saleResult.setAuthCode(value);
					}
					if (AUTH_AMT.Equals(key))
					{
						saleResult.setAuthAmt(value);
					}
					if (DISCOUNT.Equals(key))
					{
						saleResult.setDiscAmt(value);
					}
					if (LOCAL_CUR.Equals(key))
					{
						saleResult.setLocalCur(value);
					}
					if (FOREIGN_CUR.Equals(key))
					{
						saleResult.setForeignCur(value);
					}
					if (FXRATE.Equals(key))
					{
						saleResult.setFxRate(value);
					}
					if (FOREIGN_AMT.Equals(key))
					{
						saleResult.setForeignAmt(value);
					}
					if (MID.Equals(key))
					{
						saleResult.setMid(value);
					}
					if (TID.Equals(key))
					{
						saleResult.setTid(value);
					}
					if (PAN.Equals(key))
					{
						saleResult.setPan(value);
					}
					if (EXPIRY_DATE.Equals(key))
					{
						saleResult.setExpiryDate(value);
					}
					if (LOYALTY_REF.Equals(key))
					{
						saleResult.setLoyaltyRef(value);
					}
					if (AID.Equals(key))
					{
						saleResult.setAid(value);
					}
					if (ENTRY_MODE.Equals(key))
					{
						saleResult.setEntryMode(value);
					}
					if (BATCH_NO.Equals(key))
					{
						saleResult.setBatchNo(value);
					}
					if (APP.Equals(key))
					{
						saleResult.setApp(value);
					}
					if (TC.Equals(key))
					{
						saleResult.setTc(value);
					}
					if (ACQUIRER.Equals(key))
					{
						saleResult.setAcquirer(value);
					}
				}
				// Keys that never appeared keep their defaults, so a reply holding only STATUS
				// gives TxnAmt 0 and PaymentType VC.
				return saleResult;
			}
		}


  }
}
