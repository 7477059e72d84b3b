/*
 * Converts between hex text and sbyte arrays, and between signed and unsigned byte arrays, for
 * BlockEncryption. Parsing upper-cases the text, then reads two characters per byte, high nibble
 * first. Formatting writes two uppercase digits per byte from its unsigned nibbles.
 */
using System;
using System.Text;

namespace Adapter4Erp.impl.util.encryption
{
	public class HexString
	{

		/// <summary>
		/// Returns null for odd length or for any character outside 0-9 and A-F. For example, "ff"
		/// becomes "FF", which gives 15*16+15 = 255, and the sbyte cast wraps that to -1.
		/// </summary>
		public static sbyte[] hexString2ByteArray(string hexString)
		{
			if (hexString.Length % 2 != 0)
			{
				return null;
			}
			hexString = hexString.ToUpper();
			int length = hexString.Length / 2;
			sbyte[] result = new sbyte[length];
			int i = 0;
			int index = 0;
			for (i = 0; i < length; i++)
			{
				sbyte first = indexInHexString(hexString[index]);
				index++;
				sbyte second = indexInHexString(hexString[index]);
				index++;
				if (first < 0 || second < 0)
				{
					return null;
				}
				result[i] = (sbyte)(first * 16 + second);
			}
			return result;
		}

		/// <summary>
		/// The digit codes are ASCII, so UTF-8 decoding yields exactly one character per digit.
		/// </summary>
		public static string byteArray2HexString(sbyte[] ba)
		{
			sbyte[] result = toByteArray(ba, 0, ba.Length);
			return Encoding.UTF8.GetString(sbyteArray2byteArray(result));
		}

		/// <summary>
		/// Reinterprets each value bit for bit, so -1 becomes 255.
		/// </summary>
		public static byte[] sbyteArray2byteArray(sbyte[] sbyteArray)
		{
			byte[] result = new byte[sbyteArray.Length];
			for (int i = 0; i < sbyteArray.Length; i++)
			{
				result[i] = (byte)sbyteArray[i];
			}
			return result;
		}

		public static sbyte[] byteArray2sbyteArray(byte[] byteArray)
		{
			sbyte[] result = new sbyte[byteArray.Length];
			for (int i = 0; i < byteArray.Length; i++)
			{
				result[i] = (sbyte)byteArray[i];
			}
			return result;
		}

		public static sbyte[] byteArray2HexByteArray(sbyte[] ba)
		{
			return toByteArray(ba, 0, ba.Length);
		}

		private static readonly char[] HEX_DIGITS = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

		private static readonly string HEX_DIGITS_STR = "0123456789ABCDEF";

		/// <summary>
		/// val is sign-extended (-1 becomes 0xFFFFFFFF), so the high digit takes an unsigned shift
		/// and the 0x0F mask; -1 therefore yields "FF".
		/// </summary>
		private static sbyte[] toByteArray(sbyte[] ba, int offset, int length)
		{
			sbyte[] result = new sbyte[length * 2];
			int j = 0;
			int k = offset;
			while (k < offset + length)
			{
				int val = ba[k++];
				result[j++] = (sbyte)HEX_DIGITS[shiftRightZeroFill(val, 4) & 0x0F];
				result[j++] = (sbyte)HEX_DIGITS[val & 0x0F];
			}
			return result;
		}

		private static int shiftRightZeroFill(int input, int shift)
		{
			return (int)(((uint)input) >> shift);
		}

		// Return and index from HEX_DIGIT for example,
		// if c = '3', then return 3,
		// if c = 'A', then return 10.
		private static sbyte indexInHexString(char c)
		{
			// Only uppercase digits match, which is why hexString2ByteArray upper-cases its input
			// first; -1 marks any other character.
			for (sbyte i = 0; i < 16; i++)
			{
				if (HEX_DIGITS_STR[i] == c)
				{
					return i;
				}
			}
			return -1;
		}
	}
}
