/*
 * Builds the request JSON for an INSTL event and turns the JSON text that comes back into an
 * InstllResult. toJsonForInstl assembles the message by string concatenation, escapes text values
 * through RefundResult.jsonEscape, and records the id it used in the static curTxnId, which
 * getCurTxnId then reports. toInstllResultFromJsonMsg strips the outer braces, splits the body
 * with ObjectUtil.splitJsonPairs and copies each recognised key into a new instance through its
 * private setters. The public properties only have getters and the setters are private, so
 * instances are filled inside this class by the parser.
 */
using System;

namespace n5coredll {
	/// <summary>
	/// 先花后付返回结果拆分类
	/// </summary>
	public class InstllResult {
		/// <summary>
		/// JSON key names compared with each parsed key by ordinal, case-sensitive String.Equals,
		/// so a lower-case txn_id or any other spelling is ignored.
		/// </summary>
		private static String TXN_ID = "TXN_ID";
		private static String STATUS = "STATUS";
		private static String TXN_AMT = "TXN_AMT";
		private static String PAYMENT_TYPE = "PAYMENT_TYPE";
		private static String RESP_CODE = "RESP_CODE";
		private static String TRACE_NO = "TRACE_NO";
		private static String TXN_DATE = "TXN_DATE";
		private static String TXN_TIME = "TXN_TIME";
		private static String HOST_REF = "HOST_REF";
		private static String AUTH_CODE = "AUTH_CODE";
		private static String MID = "MID";
		private static String TID = "TID";
		private static String PAN = "PAN";
		private static String EXPIRY_DATE = "EXPIRY_DATE";
		private static String AID = "AID";
		private static String ENTRY_MODE = "ENTRY_MODE";
		private static String BATCH_NO = "BATCH_NO";
		private static String TC = "TC";
		private static String APP = "APP";
		private static String ACQUIRER = "ACQUIRER";

		/// <summary>
		/// Values are kept as text the way they appeared in the reply, after quote characters are
		/// turned into spaces and trimmed; only txnAmt and paymentType are converted to other
		/// types.
		/// </summary>
		private String ecrRefTxnId;
		private String status;
		private decimal txnAmt;
		private PaymentType paymentType;
		private String respCode;
		private String traceNo;
		private String txnDate;
		private String txnTime;
		private String hostRef;

		private String couponId;
		private String authCode;

		private String mid;
		private String tid;
		private String pan;
		private String expiryDate;
		private String aid;
		private String entryMode;
		private String batchNo;
		private String tc;

		private String app;
		private String acquirer;
		
		/// <summary>
		/// Static, so one value is shared by the whole process: each successful toJsonForInstl call
		/// overwrites it, and getCurTxnId returns whichever id was built last, whoever built it.
		/// </summary>
		private static String curTxnId;

		private void setEcrRefTxnId(String pEcrRefTxnId) {
			ecrRefTxnId = pEcrRefTxnId;
		}

		/// <summary>
		/// 先花后付交易流水号
		/// </summary>
		public String EcrRefTxnId {
			get {
				return ecrRefTxnId;
			}
		}

		/// <summary>
		/// 先花后付交易状态
		/// </summary>
		public String Status {
			get {
				return status;
			}
		}

		private void setStatus(String pStatus) {
			status = pStatus;
		}

		/// <summary>
		/// 先花后付交易金额
		/// </summary>
		public decimal TxnAmt {
			get {
				return txnAmt;
			}
		}

		private void setTxnAmt(decimal pTxnAmt) {
			txnAmt = pTxnAmt;
		}

		/// <summary>
		/// 先花后付付款类型
		/// </summary>
		public PaymentType PaymentType {
			get {
				return paymentType;
			}
		}

		private void setPaymentType(PaymentType pPaymentType) {
			paymentType = pPaymentType;
		}

		/// <summary>
		/// 先花后付应答码(银联标准)
		/// </summary>
		public String RespCode {
			get {
				return respCode;
			}
		}

		private void setRespCode(String pRespCode) {
			respCode = pRespCode;
		}

		/// <summary>
		/// 先花后付终端流水号
		/// </summary>
		public String TraceNo {
			get {
				return traceNo;
			}
		}

		private void setTraceNo(String pTraceNo) {
			traceNo = pTraceNo;
		}

		/// <summary>
		/// 先花后付交易日期
		/// </summary>
		public String TxnDate {
			get {
				return txnDate;
			}
		}

		private void setTxnDate(String pTxnDate) {
			txnDate = pTxnDate;
		}

		/// <summary>
		/// 先花后付交易时间
		/// </summary>
		public String TxnTime {
			get {
				return txnTime;
			}
		}

		private void setTxnTime(String pTxnTime) {
			txnTime = pTxnTime;
		}

		/// <summary>
		/// 先花后付系统参考号
		/// </summary>
		public String HostRef {
			get {
				return hostRef;
			}
		}

		private void setHostRef(String pHostRef) {
			hostRef = pHostRef;
		}

		/// <summary>
		/// 先花后付凭证号
		/// </summary>
		public String CouponId {
			get {
				return couponId;
			}
		}

		private void setCouponId(String pCouponId) {
			couponId = pCouponId;
		}

		/// <summary>
		/// 银行授权码
		/// </summary>
		public String AuthCode {
			get {
				return authCode;
			}
		}

		private void setAuthCode(String pAuthCode) {
			authCode = pAuthCode;
		}

		/// <summary>
		/// 先花后付商户编号
		/// </summary>
		public String Mid {
			get {
				return mid;
			}
		}

		private void setMid(String pMid) {
			mid = pMid;
		}

		/// <summary>
		/// 先花后付终端编号
		/// </summary>
		public String Tid {
			get {
				return tid;
			}
		}

		private void setTid(String pTid) {
			tid = pTid;
		}

		/// <summary>
		/// 先花后付持卡人账号
		/// </summary>
		public String Pan {
			get {
				return pan;
			}
		}

		private void setPan(String pPan) {
			pan = pPan;
		}

		/// <summary>
		/// 先花后付有效期
		/// </summary>
		public String ExpiryDate {
			get {
				return expiryDate;
			}
		}

		private void setExpiryDate(String pExpiryDate) {
			expiryDate = pExpiryDate;
		}

		/// <summary>
		/// 先花后付卡类别标识
		/// </summary>
		public String Aid {
			get {
				return aid;
			}
		}

		private void setAid(String pAid) {
			aid = pAid;
		}

		/// <summary>
		/// 先花后付入账方式
		/// </summary>
		public String EntryMode {
			get {
				return entryMode;
			}
		}

		private void setEntryMode(String pEntryMode) {
			entryMode = pEntryMode;
		}

		/// <summary>
		/// 先花后付卡批次号
		/// </summary>
		public String BatchNo {
			get {
				return batchNo;
			}
		}

		private void setBatchNo(String pBatchNo) {
			batchNo = pBatchNo;
		}

		/// <summary>
		/// 先花后付TC
		/// </summary>
		public String Tc {
			get {
				return tc;
			}
		}

		private void setTc(String pTc) {
			tc = pTc;
		}

		/// <summary>
		/// 先花后付整机应用编号
		/// </summary>
		public String App {
			get {
				return app;
			}
		}

		private void setApp(String pApp) {
			app = pApp;
		}

		/// <summary>
		/// 先花后付受理方标识码
		/// </summary>
		public String Acquirer {
			get {
				return acquirer;
			}
		}

		private void setAcquirer(String pAcquirer) {
			acquirer = pAcquirer;
		}

		/// <summary>
		/// 获取先花后付交易流水号
		/// </summary>
		/// <returns></returns>
		public static String getCurTxnId() {
			return curTxnId;
		}
        
        /// <summary>
        /// 生成先花后付请求JSON字符
        /// </summary>
        /// <returns>JSON字符</returns>
		public static String toJsonForInstl(String thisTxnId, decimal txnAmt, String tender, PaymentApp appId,String qrcValue) {
			// A null or empty id stops before any message is built: the method returns null and
			// curTxnId keeps its previous value, so callers must check for null before sending.
			if (thisTxnId == null || "".Equals(thisTxnId)) {
				Console.WriteLine("getTxnId is null ");
				return null;
			}
			String jsonMsg;
			// Without a tender the TENDER key is left out entirely rather than sent empty. A null
			// qrcValue comes back from jsonEscape as null and concatenates as an empty string,
			// giving "QRC_VALUE":"". The amount is unquoted and keeps its scale, e.g. 12.50m is
			// written as 12.50 and 100m as 100.
			if (tender == null || tender.Equals(string.Empty))
				jsonMsg = "{\"EVENT_NAME\":\"INSTL\",\"PAYMENT_APP_ID\":\"" + ObjectUtil.getPaymentAppValue(appId) + "\",\"TXN_ID\":\"" + RefundResult.jsonEscape(thisTxnId) + "\",\"QRC_VALUE\":\"" + RefundResult.jsonEscape(qrcValue) + "\",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
			else
				jsonMsg = "{\"EVENT_NAME\":\"INSTL\",\"PAYMENT_APP_ID\":\"" + ObjectUtil.getPaymentAppValue(appId) + "\",\"TENDER\":\"" + RefundResult.jsonEscape(tender) + "\",\"TXN_ID\":\"" + RefundResult.jsonEscape(thisTxnId) + "\",\"QRC_VALUE\":\"" + RefundResult.jsonEscape(qrcValue) + "\",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
			// Recorded only after the message exists, so a rejected id never becomes the current
			// one.
			curTxnId = thisTxnId;
			return jsonMsg;
		}

        /// <summary>
        /// 将服务型返回的JSON字符串解析为先花后付返回结果
        /// </summary>
        /// <param name="jsonMsg">先花后付请求返回的JSON字符</param>
        /// <returns>先花后付返回结果</returns>
		public static InstllResult toInstllResultFromJsonMsg(String jsonMsg) {
			// Anything not wrapped in braces, including null and text with whitespace before or
			// after the braces, yields null rather than a partial result.
			if (jsonMsg == null || !jsonMsg.StartsWith("{") || !jsonMsg.EndsWith("}")) {
				return null;
			}
			// Worked case: for {"A":1} of length 7 the first Substring drops the closing brace and
			// the second starts after the opening one, leaving "A":1. The shortest accepted input,
			// {}, leaves an empty body, no pairs and an instance with every field at its default.
			int jsonlen = jsonMsg.Length;
			jsonMsg = jsonMsg.Substring(0, jsonlen - 1); //去掉 {}
			jsonMsg = jsonMsg.Substring(1, jsonlen - 2); 
			// Pairs are split on the commas outside quoted strings and the key from the value on the
			// first colon. Nested objects are not treated specially.
			String[] jsonParArr = ObjectUtil.splitJsonPairs(jsonMsg);
			String[] fieldArr = null;
			String key = null;
			String value = null;
			InstllResult retMsg = new InstllResult();
			for (int i = 0; i < jsonParArr.Length; i++) {
				// splitJsonPairs only returns pieces that contain a colon, so this split always
				// yields two parts; the limit of 2 keeps values with colons whole, e.g.
				// "TXN_TIME":"12:30:45" gives 12:30:45.
				fieldArr = jsonParArr[i].Split(new char[]{':'}, 2);
				// Quote characters become spaces that Trim removes at the ends, so "STATUS":"A"
				// yields key STATUS and value A. Backslash escapes inside a value stay as written,
				// unrecognised keys fall through every test below, and a repeated key overwrites
				// the earlier value.
				key = fieldArr[0].Replace('"', ' ').Trim();
				value = fieldArr[1].Replace('"',' ').Trim();

				if (TXN_ID.Equals(key)) {
					retMsg.setEcrRefTxnId(value);
				}
				if (STATUS.Equals(key)) {
					retMsg.setStatus(value);
				}
				if (TXN_AMT.Equals(key)) {
					// An empty amount such as "TXN_AMT":"" becomes 0.00m; any other non-numeric
					// text, a bare null included, makes decimal.Parse throw FormatException out of
					// this method.
					if(value==null || "".Equals(value)){
						retMsg.setTxnAmt(0.00m);
					}else{
						// decimal.Parse uses the invariant culture, so the decimal separator is a
						// dot.
						retMsg.setTxnAmt(decimal.Parse(value,System.Globalization.CultureInfo.InvariantCulture));
					}
				}
				if (PAYMENT_TYPE.Equals(key)) {
					// Unrecognised codes map to PaymentType.NONE instead of failing.
					retMsg.setPaymentType(ObjectUtil.getPaymentType(value));
				}
				if (RESP_CODE.Equals(key)) {
					retMsg.setRespCode(value);
				}
				if (TRACE_NO.Equals(key)) {
					retMsg.setTraceNo(value);
				}
				if (TXN_DATE.Equals(key)) {
					retMsg.setTxnDate(value);
				}
				if (TXN_TIME.Equals(key)) {
					retMsg.setTxnTime(value);
				}
				if (HOST_REF.Equals(key)) {
					retMsg.setHostRef(value);
				}
				if (AUTH_CODE.Equals(key)) {
					retMsg.setAuthCode(value);
				}
				if (MID.Equals(key)) {
					retMsg.setMid(value);
				}
				if (TID.Equals(key)) {
					retMsg.setTid(value);
				}
				if (PAN.Equals(key)) {
					retMsg.setPan(value);
				}
				if (EXPIRY_DATE.Equals(key)) {
					retMsg.setExpiryDate(value);
				}
				if (AID.Equals(key)) {
					retMsg.setAid(value);
				}
				if (ENTRY_MODE.Equals(key)) {
					retMsg.setEntryMode(value);
				}
				if (BATCH_NO.Equals(key)) {
					retMsg.setBatchNo(value);
				}
				if (APP.Equals(key)) {
					retMsg.setApp(value);
				}
				if (TC.Equals(key)) {
					retMsg.setTc(value);
				}
				if(ACQUIRER.Equals(key)){
					retMsg.setAcquirer(value);
				}
			}
			return retMsg;
		}
	}
}
