/*
 * Holds the outcome of a void and builds the VOID request. toJsonForVoid concatenates an escaped
 * TXN_ID and QRC_VALUE with a fixed PAYMENT_APP_ID, and refuses a missing transaction id.
 * toVoidResultFromJsonMsg parses a flat JSON reply the same way SaleResult does and copies the ten
 * recognised keys into a new instance through private setters, leaving every other field at its
 * default.
 */
using System;
namespace n5coredll
{
	public class VoidResult
	{
		/// <summary>
		/// Only these ten values are kept, so amount, PAN or loyalty keys in a void reply are
		/// ignored.
		/// </summary>
		private string ecrRefTxnId;
		private string status;
		private PaymentType paymentType;
		private string respCode;
		private string txnDate;
		private string txnTime;
		private string hostRef;
		private string tc;
		private string app;
		private string acquirer;
		private static string TXN_ID = "TXN_ID";
		private static string STATUS = "STATUS";
		private static string PAYMENT_TYPE = "PAYMENT_TYPE";
		private static string RESP_CODE = "RESP_CODE";
		private static string TXN_DATE = "TXN_DATE";
		private static string TXN_TIME = "TXN_TIME";
		private static string HOST_REF = "HOST_REF";
		private static string TC = "TC";
		private static string APP = "APP";
		private static string ACQUIRER = "ACQUIRER";
		private void setEcrRefTxnId(string pEcrRefTxnId) { this.ecrRefTxnId = pEcrRefTxnId; }
		public string EcrRefTxnId { get { return ecrRefTxnId; } }
		public string Status { get { return status; } }
		private void setStatus(string pStatus) { this.status = pStatus; }
		public PaymentType PaymentType { get { return paymentType; } }
		private void setPaymentType(PaymentType pPaymentType) { this.paymentType = pPaymentType; }
		public string RespCode { get { return respCode; } }
		private void setRespCode(string pRespCode) { this.respCode = pRespCode; }
		public string TxnDate { get { return txnDate; } }
		private void setTxnDate(string pTxnDate) { this.txnDate = pTxnDate; }
		public string TxnTime { get { return txnTime; } }
		private void setTxnTime(string pTxnTime) { this.txnTime = pTxnTime; }
		public string HostRef { get { return hostRef; } }
		private void setHostRef(string pHostRef) { this.hostRef = pHostRef; }
		public string Tc { get { return tc; } }
		private void setTc(string pTc) { this.tc = pTc; }
		public string App { get { return app; } }
		private void setApp(string pApp) { this.app = pApp; }
		public string Acquirer { get { return acquirer; } }
		private void setAcquirer(string pAcquirer) { this.acquirer = pAcquirer; }
		public VoidResult(){ }
		/// <summary>
		/// Sets only Status; PaymentType then reads VC, its value 0.
		/// </summary>
		public VoidResult(string pStatus) {
			setStatus(pStatus);
		}
		/// <summary>
		/// Returns null and writes a console line when txnId is null or empty, while qrcValue has
		/// no such check; txnId "A1" with qrcValue "" gives
		/// {"EVENT_NAME":"VOID","TXN_ID":"A1","QRC_VALUE":"","PAYMENT_APP_ID":"CC"}.
		/// </summary>
		public static string toJsonForVoid(string txnId,string qrcValue)
		{
			if(txnId == null || "".Equals(txnId)) {
				System.Console.WriteLine("txnId is null ");
				return null;
			}

			// PAYMENT_APP_ID is the literal CC, not a value from ObjectUtil.getPaymentAppValue, so
			// every void request carries that id.
			string txn = "{\"EVENT_NAME\":\"VOID\",\"TXN_ID\":\""
				+ RefundResult.jsonEscape(txnId)+ "\",\"QRC_VALUE\":\"" + RefundResult.jsonEscape(qrcValue) + "\",\"PAYMENT_APP_ID\":\"CC\"}";
			return txn;
		}
		/// <summary>
		/// Uses the same flat split-based parsing as SaleResult: pairs at the commas outside quoted
		/// strings, each key from its value at the first ':'.
		/// </summary>
		public static VoidResult toVoidResultFromJsonMsg(string jsonMsg)
		{
			// Null, or text that does not start with '{' and end with '}', gives null; otherwise a
			// new VoidResult comes back even when no key matches.
			if (jsonMsg == null || !jsonMsg.StartsWith("{") || !jsonMsg.EndsWith("}"))
			{
				return null;
			}
			else
			{
				int jsonStrLen = jsonMsg.Length;
				jsonMsg = jsonMsg.Substring(0, jsonStrLen - 1);
				jsonMsg = jsonMsg.Substring(1, jsonStrLen - 2);
				string[] jsonKeyValueList = ObjectUtil.splitJsonPairs(jsonMsg);
				string[] keyValue = null;
				string key = null;
				string value = null;
				VoidResult voidResult = new VoidResult();
				for (int i = 0; i < jsonKeyValueList.Length; i++)
				{
					// As in SaleResult, each pair needs a colon or keyValue[1] throws, and only
					// the first colon splits, so a TXN_TIME of 12:30:05 stays whole.
					keyValue = jsonKeyValueList[i].Split(new char[] { ':' }, 2);
					key = keyValue[0].Replace('"', ' ').Trim();
					value = keyValue[1].Replace('"', ' ').Trim();

					// Separate ifs on distinct names: unknown keys are skipped and a repeated key
					// keeps its last value.
					if (TXN_ID.Equals(key))
					{
						voidResult.setEcrRefTxnId(value);
					}
					if (STATUS.Equals(key))
					{
						voidResult.setStatus(value);
					}

					if (PAYMENT_TYPE.Equals(key))
					{
						voidResult.setPaymentType(ObjectUtil.getPaymentType(value));
					}
					if (RESP_CODE.Equals(key))
					{
						voidResult.setRespCode(value);
					}

					if (TXN_DATE.Equals(key))
					{
						voidResult.setTxnDate(value);
					}
					if (TXN_TIME.Equals(key))
					{
						voidResult.setTxnTime(value);
					}
					if (HOST_REF.Equals(key))
					{
						voidResult.setHostRef(value);
					}

					if (APP.Equals(key))
					{
						voidResult.setApp(value);
					}
					if (TC.Equals(key))
					{
						voidResult.setTc(value);
					}
					if (ACQUIRER.Equals(key))
					{
						voidResult.setAcquirer(value);
					}
				}
				return voidResult;
			}
		}
	}
}
