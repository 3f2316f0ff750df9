/*
 * Builds REFUND request JSON and parses the JSON reply into a RefundResult, in the same way as
 * InstllResult but with currency fields added. One toJsonForRefund overload generates its own
 * all-digit transaction id with getTxnId and stores it in the static curTxnId. The other two take
 * the id from the caller and leave curTxnId alone, and the six-argument one also sends TXN_DATE
 * and HOST_REF. jsonEscape is the string escaper that InstllResult uses as well.
 * toRefundResultFromJsonMsg strips the braces, splits the body with ObjectUtil.splitJsonPairs and
 * copies recognised keys into a new instance through private setters.
 */
using System;
using System.Text;

namespace n5coredll
{
	/// <summary>
	/// 退货结果类
	/// </summary>
	public class RefundResult{
		/// <summary>
		/// Reply keys compared by ordinal, case-sensitive String.Equals in
		/// toRefundResultFromJsonMsg; a key spelled any other way is ignored.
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
		private static String LOCAL_CUR = "LOCAL_CUR";
		private static String FOREIGN_CUR = "FOREIGN_CUR";
		private static String FXRATE = "FXRATE";
		private static String FOREIGN_AMT = "FOREIGN_AMT";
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

		/// <summary>
		/// Currency values are kept as the reply's text with no numeric parsing, so odd FXRATE or
		/// FOREIGN_AMT formats never throw.
		/// </summary>
		private String localCur;
		private String foreignCur;
		private String fxRate;
		private String foreignAmt;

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
		/// Process-wide and separate from InstllResult's field of the same name; only the overload
		/// that generates its own id sets it, and each later call of that overload overwrites it.
		/// </summary>
		private static String curTxnId;

		private void setEcrRefTxnId(String pEcrRefTxnId){
			ecrRefTxnId = pEcrRefTxnId;
		}
        
        /// <summary>
        /// 获取退货的ECR流水号(NOTE:不是银联/VISA等流水号,没有意义,可以不必理会)
        /// </summary>
		public String EcrRefTxnId{
			get{
				return ecrRefTxnId;
			}
		}

        /// <summary>
        /// 退货状态
        /// </summary>
		public String Status{
			get{
				return status;
			}
		}

		private void setStatus(String pStatus){
			status = pStatus;
		}

        /// <summary>
        /// 退货金额
        /// </summary>
		public decimal TxnAmt{
			get{
				return txnAmt;
			}
		}

		private void setTxnAmt(decimal pTxnAmt){
			txnAmt = pTxnAmt;
		}

        /// <summary>
        /// 付款类型
        /// </summary>
		public PaymentType PaymentType{
			get{
				return paymentType;
			}
		}

		private void setPaymentType(PaymentType pPaymentType){
			paymentType = pPaymentType;
		}

        /// <summary>
        /// 应答码
        /// </summary>
		public String RespCode{
			get{
				return respCode;
			}
		}

		private void setRespCode(String pRespCode){
			respCode = pRespCode;
		}
        
        /// <summary>
        /// 终端交易流水号
        /// </summary>
		public String TraceNo{
			get{
				return traceNo;
			}
		}

		private void setTraceNo(String pTraceNo){
			traceNo = pTraceNo;
		}

        /// <summary>
        /// 交易日期
        /// </summary>
		public String TxnDate{
			get{
				return txnDate;
			}
		}

		private void setTxnDate(String pTxnDate){
			txnDate = pTxnDate;
		}

        /// <summary>
        /// 交易时间
        /// </summary>
		public String TxnTime{
			get{
				return txnTime;
			}
		}

		private void setTxnTime(String pTxnTime){
			txnTime = pTxnTime;
		}

        /// <summary>
        /// 系统参考号
        /// </summary>
		public String HostRef{
			get{
				return hostRef;
			}
		}

		private void setHostRef(String pHostRef){
			hostRef = pHostRef;
		}

        /// <summary>
        /// 凭证号
        /// </summary>
		public String CouponId{
			get{
				return couponId;
			}
		}

		private void setCouponId(String pCouponId){
			couponId = pCouponId;
		}

        /// <summary>
        /// 授权码
        /// </summary>
		public String AuthCode{
			get{
				return authCode;
			}
		}

		private void setAuthCode(String pAuthCode){
			authCode = pAuthCode;
		}

        /// <summary>
        /// 本币(CNY)
        /// </summary>
		public String LocalCur{
			get{
				return localCur;
			}
		}

		private void setLocalCur(String pLocalCur){
			localCur = pLocalCur;
		}

        /// <summary>
        /// 外币(HKD、USD)
        /// </summary>
		public String ForeignCur{
			get{
				return foreignCur;
			}
		}

		private void setForeignCur(String pForeignCur){
			foreignCur = pForeignCur;
		}

        /// <summary>
        /// 外币汇率(银联提供)
        /// </summary>
		public String FxRate{
			get{
				return fxRate;
			}
		}

		private void setFxRate(String pFxRate){
			fxRate = pFxRate;
		}

        /// <summary>
        /// 外币金额(银联提供)
        /// </summary>
		public String ForeignAmt{
			get{
				return foreignAmt;
			}
		}

		private void setForeignAmt(String pForeignAmt){
			foreignAmt = pForeignAmt;
		}

        /// <summary>
        /// 收单银行参数
        /// </summary>
		public String Mid{
			get{
				return mid;
			}
		}

		private void setMid(String pMid){
			mid = pMid;
		}

        /// <summary>
        /// 终端号
        /// </summary>
		public String Tid{
			get{
				return tid;
			}
		}

		private void setTid(String pTid){
			tid = pTid;
		}

        /// <summary>
        /// 持卡人帐号
        /// </summary>
		public String Pan{
			get{
				return pan;
			}
		}

		private void setPan(String pPan){
			pan = pPan;
		}

        /// <summary>
        /// 卡有效期
        /// </summary>
		public String ExpiryDate{
			get{
				return expiryDate;
			}
		}

		private void setExpiryDate(String pExpiryDate){
			expiryDate = pExpiryDate;
		}

        /// <summary>
        /// 应用 ID
        /// </summary>
		public String Aid{
			get{
				return aid;
			}
		}

		private void setAid(String pAid){
			aid = pAid;
		}

        /// <summary>
        /// 交易输入方式
        /// </summary>
		public String EntryMode{
			get{
				return entryMode;
			}
		}

		private void setEntryMode(String pEntryMode){
			entryMode = pEntryMode;
		}

        /// <summary>
        /// 批次号
        /// </summary>
		public String BatchNo{
			get{
				return batchNo;
			}
		}

		private void setBatchNo(String pBatchNo){
			batchNo = pBatchNo;
		}

        /// <summary>
        /// IC 卡终验码
        /// </summary>
		public String Tc{
			get{
				return tc;
			}
		}

		private void setTc(String pTc){
			tc = pTc;
		}

        /// <summary>
        /// 交易应用 ID 编号
        /// </summary>
		public String App{
			get{
				return app;
			}
		}

		private void setApp(String pApp){
			app = pApp;
		}

        /// <summary>
        /// 编号
        /// </summary>
		public String Acquirer{
			get{
				return acquirer;
			}
		}

		private void setAcquirer(String pAcquirer){
			acquirer = pAcquirer;
		}

		public RefundResult (){
		}

		/// <summary>
		/// Sets only the status; every other field stays at its default value.
		/// </summary>
		public RefundResult (String pStatus){
			setStatus(pStatus);
		}

		public static String getCurTxnId(){
			return curTxnId;
		}

        /// <summary>
        /// 生成退款Json请求参数
        /// </summary>
        /// <param name="txnAmt">退货金额</param>
        /// <param name="appId">付款应用类型</param>
        /// <param name="qrcValue">退货凭证数据</param>
        /// <returns></returns>
		public static String toJsonForRefund(decimal txnAmt,PaymentApp appId,String qrcValue){
			// An empty id from getTxnId makes this overload return null without touching curTxnId.
			String txnId = getTxnId();
			if(txnId == null || "".Equals(txnId)){
				Console.WriteLine("getTxnId is null ");
				return null;
			}
			// The generated id holds only digits, so it is inserted without escaping. The amount
			// is unquoted and written with the invariant culture.
			String jsonMsg = "{\"EVENT_NAME\":\"REFUND\",\"PAYMENT_APP_ID\":\"" + ObjectUtil.getPaymentAppValue(appId) + "\",\"TXN_ID\":\"" + txnId + "\",\"QRC_VALUE\":\"" + jsonEscape(qrcValue) + "\",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
			// Set only after the message is built, so getCurTxnId reports the id of the last
			// request actually produced.
			curTxnId = txnId;
			return jsonMsg;
		}

		internal static String jsonEscape(String s) {
			// Null comes back as null, and string concatenation then writes it as an empty JSON
			// string.
			if (s == null) return s;
			StringBuilder sb = new StringBuilder(s.Length);
			foreach (char ch in s) {
				switch (ch) {
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					default:
						if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
						else sb.Append(ch);
						break;
				}
			}
			return sb.ToString();
		}

        public static String toJsonForRefund(string txnIId, decimal txnAmt, PaymentApp appId, string qrcValue)
        {
            // The caller's id is escaped and sent as given, with no null or empty check and no
            // change to curTxnId.
            String jsonMsg = "{\"EVENT_NAME\":\"REFUND\",\"PAYMENT_APP_ID\":\"" + ObjectUtil.getPaymentAppValue(appId) + "\",\"TXN_ID\":\"" + jsonEscape(txnIId) + "\",\"QRC_VALUE\":\"" + jsonEscape(qrcValue) + "\",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";            
            return jsonMsg;
        }

        /// <summary>
        /// 生成退款Json请求参数
        /// </summary>
        /// <param name="txnAmt">退货金额</param>
        /// <param name="appId">付款应用类型</param>
        /// <param name="qrcValue">退货凭证数据</param>
        /// <returns></returns>
        public static String toJsonForRefund(string txnIId, decimal txnAmt, PaymentApp appId, string qrcValue, string txnDate, string hostRefNo)
        {
            // Same body as the four-argument overload, with TXN_DATE and HOST_REF appended after
            // TXN_AMT; null for either comes out as an empty string.
            String jsonMsg = "{\"EVENT_NAME\":\"REFUND\",\"PAYMENT_APP_ID\":\"" + ObjectUtil.getPaymentAppValue(appId) + "\",\"TXN_ID\":\"" + jsonEscape(txnIId) + "\",\"QRC_VALUE\":\"" + jsonEscape(qrcValue) + "\",\"TXN_AMT\":" + txnAmt.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"TXN_DATE\":\"" + jsonEscape(txnDate) + "\",\"HOST_REF\":\"" + jsonEscape(hostRefNo) + "\"}";
            return jsonMsg;
        }

		/// <summary>
		/// A 17-digit timestamp plus 15 seeded digits.
		/// </summary>
		private static String getTxnId() {
			StringBuilder txnIdSb = new StringBuilder();
            DateTime now = DateTime.Now;
            // The timestamp uses local time, and its 17 digits start the id.
            txnIdSb.Append(now.ToString("yyyyMMddHHmmssfff"));
            Console.WriteLine("txnIdSb = " + txnIdSb.ToString());
            int randomTime = 0;
            // The seed is the first eight digits of the tick count, which always fit in an int (at
            // most 99,999,999). With an 18-digit tick count the seed changes only every 10^10
            // ticks, which is 1000 seconds, so ids built within that span share their last 15
            // digits and differ only in the timestamp.
            if ((now.Ticks.ToString()).Length > 8)
            {
                Console.WriteLine("Ticks.Length > 8 = " + now.Ticks.ToString());
                randomTime = int.Parse(now.Ticks.ToString().Substring(0, 8));
            }
            else
            {
                randomTime = int.Parse(now.Ticks.ToString());
            }
            // A tick count longer than eight digits has a nonzero first digit, so its seed is
            // positive and the empty-string branch needs a parsed seed of zero.
            if (randomTime > 0)
            {
                Random r = new Random(randomTime);
                // Fifteen draws of Next(10), each a digit from 0 to 9, complete a 32-digit id.
                for (int i = 0; i < 15; i++)
                {
                    int rd = r.Next(10);
                    txnIdSb.Append(rd);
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
        /// 将服务型返回的JSON字符串解析为退货返回结果
        /// </summary>
        /// <param name="jsonMsg">退货请求返回的JSON字符</param>
        /// <returns>退货返回结果</returns>
		public static RefundResult toRefundResultFromJsonMsg(String jsonMsg) {
			// Null, or text not wrapped in braces (surrounding whitespace included), gives null;
			// {} gives an instance with every field at its default.
			if (jsonMsg == null || !jsonMsg.StartsWith("{") || !jsonMsg.EndsWith("}")) {
				return null;
			}
			int jsonlen = jsonMsg.Length;
			jsonMsg = jsonMsg.Substring(0, jsonlen - 1); //去掉 {}
			jsonMsg = jsonMsg.Substring(1, jsonlen - 2); 
			// The split is done on the commas outside quoted strings, and each pair on its first
			// colon.
			String[] jsonParArr = ObjectUtil.splitJsonPairs(jsonMsg);
			String[] fieldArr = null;
			String key = null;
			String value = null;
			RefundResult retMsg = new RefundResult();
			for (int i = 0; i < jsonParArr.Length; i++) {
				// Every piece from splitJsonPairs holds a colon, so there are always two parts;
				// the limit of 2 keeps a value like 12:30:45 whole.
				fieldArr = jsonParArr[i].Split(new char[]{':'}, 2);
				// Quotes turn into spaces that Trim strips at the ends, so "RESP_CODE":"00" yields
				// key RESP_CODE and value 00. Escapes are left as written, and a repeated key
				// overwrites the earlier value.
				key = fieldArr[0].Replace('"', ' ').Trim();
				value = fieldArr[1].Replace('"', ' ').Trim();

				if (TXN_ID.Equals(key)) {
					retMsg.setEcrRefTxnId(value);
				}
				if (STATUS.Equals(key)) {
					retMsg.setStatus(value);
				}
				if (TXN_AMT.Equals(key)) {
					// An empty amount becomes 0.00m; text that is not a number, a bare null
					// included, makes decimal.Parse throw FormatException out of this method.
					if(value==null || "".Equals(value)){
						retMsg.setTxnAmt(0.00m);
					}else{
						// Parsed with the invariant culture's number format.
						retMsg.setTxnAmt(decimal.Parse(value,System.Globalization.CultureInfo.InvariantCulture));
					}
				}
				if (PAYMENT_TYPE.Equals(key)) {
					// Unknown codes map to PaymentType.NONE.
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
				if (LOCAL_CUR.Equals(key)) {
					retMsg.setLocalCur(value);
				}
				if (FOREIGN_CUR.Equals(key)) {
					retMsg.setForeignCur(value);
				}
				if (FXRATE.Equals(key)) {
					retMsg.setFxRate(value);
				}
				if (FOREIGN_AMT.Equals(key)) {
					retMsg.setForeignAmt(value);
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
