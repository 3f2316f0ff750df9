/*
 * Static helpers shared by the result classes: paired converters between wire codes and the
 * TxnType, TxnStatus, LoyaltyType, PaymentApp and PaymentType enums, a splitter for flat JSON
 * object bodies used by the parsers, and BCD packing with an XOR check byte. The string-to-enum
 * converters fall back to a NONE or Failed member for unknown or null codes. The enum-to-string
 * converters return an empty string, or "NONE" for PaymentApp, for members they do not list.
 */
using System;
namespace n5coredll {
	/// <summary>
	/// 公共工具类
	/// </summary>
	internal class ObjectUtil {

		/// <summary>
		/// 判读对象是否为空(null,"")
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public static bool isNull(Object obj) {
			// Goes by ToString, so any object whose text is empty counts as null, along with a
			// real null.
			if (obj == null || "".Equals(obj.ToString())) {
				return true;
			} else
				return false;
		}

		/// <summary>
		/// 字符转为交易类型枚举
		/// </summary>
		/// <param name="pTxnType"></param>
		/// <returns></returns>
		public static TxnType getTxnType(String pTxnType) {

			// A null string matches no case and falls to default, so it maps to NONE like any
			// unknown code.
			switch (pTxnType) {
				case "SALE":
					return TxnType.SALE;
				case "REFUND":
					return TxnType.REFUND;
				default:
					return TxnType.NONE;
			}
		}

		/// <summary>
		/// 交易类型枚举转字符
		/// </summary>
		/// <param name="pTxnType"></param>
		/// <returns></returns>
		public static String getTxnTypeValue(TxnType pTxnType) {

			switch (pTxnType) {
				case TxnType.SALE:
					return "SALE";
				case TxnType.REFUND:
					return "REFUND";
				default:
					break;
			}
			return "";
		}

		/// <summary>
		/// 字符转为交易状态枚举
		/// </summary>
		/// <param name="pTxnStatus"></param>
		/// <returns></returns>
		public static TxnStatus getTxnStatus(String pTxnStatus) {
			// Every code other than A, P, V and S, null included, reads as Failed rather than as
			// an unknown status.
			switch (pTxnStatus) {
				case "A":
					return TxnStatus.Approved;
				case "P":
					return TxnStatus.Confirming;
				case "V":
					return TxnStatus.Voided;
				case "S":
					return TxnStatus.Settled;
				default:
					return TxnStatus.Failed;
			}
		}

		/// <summary>
		/// 字符转为积分类型枚举
		/// </summary>
		/// <param name="pLoyalType"></param>
		/// <returns></returns>
		public static LoyaltyType getLoyaltyType(String pLoyalType) {
			switch (pLoyalType) {
				case "UP":
					return LoyaltyType.UP;
				case "MT":
					return LoyaltyType.MT;
				case "BK":
					return LoyaltyType.BK;
				case "LM":
					return LoyaltyType.LM;
				default:
					return LoyaltyType.NONE;
			}
		}

		/// <summary>
		/// 积分类型枚举转字符
		/// </summary>
		/// <param name="pLoyalType"></param>
		/// <returns></returns>
		public static String getLoyaltyTypeValue(LoyaltyType pLoyalType) {
			switch (pLoyalType) {
				case LoyaltyType.UP:
					return "UP";
				case LoyaltyType.MT:
					return "MT";
				case LoyaltyType.BK:
					return "BK";
				case LoyaltyType.LM:
					return "LM";
				default:
					return "";
			}
		}

		/// <summary>
		/// 字符转为付款类型枚举
		/// </summary>
		/// <param name="pPaymentApp"></param>
		/// <returns></returns>
		public static PaymentApp getPaymentApp(String pPaymentApp) {
			// The wire code AE pairs with the AMEX member; getPaymentAppValue maps it back to AE,
			// so the two methods round-trip for every listed member.
			switch (pPaymentApp) {
				case "CC":
					return PaymentApp.CC;
				case "QRC":
					return PaymentApp.QRC;
				case "CPN":
					return PaymentApp.CPN;
				case "AE":
					return PaymentApp.AMEX;
				case "DC":
					return PaymentApp.DC;
				case "FPS":
					return PaymentApp.FPS;
				case "EPS":
					return PaymentApp.EPS;
				case "OPS":
					return PaymentApp.OPS;
				default:
					return PaymentApp.NONE;
			}
		}

		/// <summary>
		/// 付款类型枚举转字符
		/// </summary>
		/// <param name="pPaymentApp"></param>
		/// <returns></returns>
		public static String getPaymentAppValue(PaymentApp pPaymentApp) {
			switch (pPaymentApp) {
				case PaymentApp.CC:
					return "CC";
				case PaymentApp.QRC:
					return "QRC";
				case PaymentApp.CPN:
					return "CPN";
				case PaymentApp.AMEX:
					return "AE";
				case PaymentApp.DC:
					return "DC";
				case PaymentApp.FPS:
					return "FPS";
				case PaymentApp.EPS:
					return "EPS";
				case PaymentApp.OPS:
					return "OPS";
				// Unlike getPaymentTypeValue, an unlisted member is written as the text NONE, so a
				// request then carries "PAYMENT_APP_ID":"NONE" rather than an empty id.
				default:
					return "NONE";
			}
		}

		/// <summary>
		/// 字符转为付款渠道类型枚举
		/// </summary>
		/// <param name="pPaymentType"></param>
		/// <returns></returns>
		public static PaymentType getPaymentType(String pPaymentType) {
			// Wire codes use hyphens where the enum members use underscores, e.g. VC-QR maps to
			// VC_QR, and getPaymentTypeValue maps it back.
			switch (pPaymentType) {
				case "VC":
					return PaymentType.VC;
				case "VC-QR":
					return PaymentType.VC_QR;
				case "MC":
					return PaymentType.MC;
				case "MC-QR":
					return PaymentType.MC_QR;
				case "JCB":
					return PaymentType.JCB;
				case "JCB-QR":
					return PaymentType.JCB_QR;
				case "UP":
					return PaymentType.UP;
				case "UP-QR":
					return PaymentType.UP_QR;
				case "AE":
					return PaymentType.AE;
				case "DC":
					return PaymentType.DC;
				case "ALP":
					return PaymentType.ALP;
				case "WCP":
					return PaymentType.WCP;
				default:
					return PaymentType.NONE;
			}
		}

		/// <summary>
		/// 付款渠道类型枚举转字符
		/// </summary>
		/// <param name="pPaymentType"></param>
		/// <returns></returns>
		public static String getPaymentTypeValue(PaymentType pPaymentType) {
			switch (pPaymentType) {
				case PaymentType.VC:
					return "VC";
				case PaymentType.VC_QR:
					return "VC-QR";
				case PaymentType.MC:
					return "MC";
				case PaymentType.MC_QR:
					return "MC-QR";
				case PaymentType.JCB:
					return "JCB";
				case PaymentType.JCB_QR:
					return "JCB-QR";
				case PaymentType.UP:
					return "UP";
				case PaymentType.UP_QR:
					return "UP-QR";
				case PaymentType.AE:
					return "AE";
				case PaymentType.DC:
					return "DC";
				case PaymentType.ALP:
					return "ALP";
				case PaymentType.WCP:
					return "WCP";
				default:
					return "";
			}
		}

		/// <summary>
		/// Splits the text inside a flat JSON object's braces at the commas outside quoted strings,
		/// keeping only the pieces that hold a colon, so "{}" and a trailing comma give no pair.
		/// </summary>
		public static string[] splitJsonPairs(string jsonBody) {
			System.Collections.Generic.List<string> pairs = new System.Collections.Generic.List<string>();
			bool inString = false;
			int start = 0;
			// The loop runs one step past the end so the final piece is flushed without needing a
			// trailing comma. A backslash inside a string skips the next character, so an escaped
			// quote does not end the string; e.g. "A":"x,y","B":1 splits into "A":"x,y" and "B":1.
			for (int i = 0; i <= jsonBody.Length; i++) {
				if (i == jsonBody.Length || (jsonBody[i] == ',' && !inString)) {
					string pair = jsonBody.Substring(start, i - start);
					if (pair.Contains(":"))
						pairs.Add(pair);
					start = i + 1;
				} else if (jsonBody[i] == '\\' && inString) {
					i++;
				} else if (jsonBody[i] == '"') {
					inString = !inString;
				}
			}
			return pairs.ToArray();
		}

		/**
		 * 字符串转成BCD
		 * 
		 * @param strTemp
		 * @return byte[]
		 */
		public static byte[] str2Bcd(string strTemp) {
			try {
				// An odd digit count gets a leading zero so the digits pair up: 123 becomes 0123
				// and packs into 0x01, 0x23, high nibble first. A null argument throws inside the
				// try and comes back as null.
				if(Convert.ToBoolean(strTemp.Length & 1)){
					strTemp = "0" + strTemp;
				}
				byte[] b = new byte[strTemp.Length / 2];
				for (int i = 0; i < b.Length; i++) { 
					b[i] = (byte) (((strTemp[i * 2] - '0') << 4) | (strTemp[i * 2 + 1] - '0'));
				}
				return b;
			} catch {
				return null; 
			}
		}

		/**
		 * LRC校验
		 * 
		 * @param datas
		 * @return
		 */
		public static byte lrc(byte[] datas) {
			// XOR of all bytes; an empty array gives 0, and {0x01, 0x23} gives 0x22.
			byte lrc = 0;
			for (int i = 0; i < datas.Length; i++) {
				lrc ^= datas[i];
			}
			return lrc;
		}
	}
}
