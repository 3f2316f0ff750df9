/*
 * Helpers that render each byte of an array as two characters.
 */
using System;
namespace n5coredll
{
	public class Util
	{
		/// <summary>
		/// Writes a console line, then adds 48 to each nibble, high first: 0x12 gives "12", and a
		/// nibble above 9 gives a non-digit, as 0x1A gives "1:".
		/// </summary>
		public static string bcd2Str(byte[] bytes)
		{
			System.Console.WriteLine("Execute bcd2Str!");
			System.Text.StringBuilder temp = new System.Text.StringBuilder();
			for (int i = 0; i < bytes.Length; i++)
			{
				int h = ((bytes[i] & 255) >> 4) + 48;
				temp.Append((char)h);
				int l = (bytes[i] & 15) + 48;
				temp.Append((char)l);
			}
			return temp.ToString();
		}
		public static string desToHex(byte[] bytes)
		{
			System.Text.StringBuilder result = new System.Text.StringBuilder("");
			for (int i = 0; i < bytes.Length; i++)
			{
				// {0:X2} pads and uppercases, so bytes 0x0A and 0xFF give "0AFF".
				string hex = System.String.Format("{0:X2}", bytes[i]);
				result.Append(hex);
			}
			return result.ToString();
		}
	}
}
