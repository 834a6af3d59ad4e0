/*
 * Helpers for the fixed-width text fields and Unix-second timestamps in the menu and flag formats.
 */
using System;
using System.Text;

namespace galsaRen.Converters.Network
{
	static class ParsingUtils
	{
		public static void SetTextBytes(ref byte[] data, string textToBeConverted, int offset, int length)
		{
			byte[] textBytes = Encoding.UTF8.GetBytes(textToBeConverted?.ToCharArray() ?? new char[0]);
			// Writes at most length - 1 bytes of UTF-8 and zero-fills the rest; for example, "abc"
			// in 8 bytes fills 3 bytes and then 5 zeros. Null text gives all zeros.
			for (int i = offset; i < offset + length - 1; i++)
			{
				int newIndex = i - offset;
				data[i] = textBytes.Length <= newIndex ? (byte)0 : textBytes[newIndex];
			}
			data[offset + length - 1] = 0;
		}

		public static DateTime TimeFromStamp(long timestamp)
		{
			return DateTimeOffset.FromUnixTimeSeconds(timestamp).DateTime.ToLocalTime();
		}

		/// <summary>
		/// Fractions of a second are dropped, and TimeFromStamp returns local time.
		/// </summary>
		public static long StampFromTime(DateTime dateTime)
		{
			return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
		}
	}
}
