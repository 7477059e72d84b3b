/*
 * Encrypts and decrypts data in 16-byte blocks with Twofish_Algorithm, and exchanges ciphertext as
 * uppercase hex text. Each entry point first turns a 64-character hex key into a key object with
 * makeKey. It then walks the input block by block: blockCopy pulls one block into a scratch
 * buffer, the cipher runs on that block sixteen times in a row, and blockCopy writes the result
 * back at the same block index. Encryption pads the final block with zero bytes, and
 * DecryptToString relies on that padding by cutting the text at the first zero byte.
 */
using System;
using System.Text;

namespace Adapter4Erp.impl.util.encryption
{
	public class BlockEncryption
	{

		/// <summary>
		/// Compares element by element after reading each unsigned byte as signed, so 0xFF in a
		/// matches -1 in b; arrays of different length are never equal.
		/// </summary>
		public static bool areEqual(byte[] a, sbyte[] b)
		{
			int length = a.Length;
			if (length != b.Length)
			{
				return false;
			}
			for (int i = 0; i < length; i++)
			{
				if ((sbyte)a[i] != b[i])
				{
					return false;
				}
			}
			return true;
		}

		public const int BLOCKSIZE = 16;

		public const int HEX_STRING_KEY_LENGTH = 64;

		private const int NUMBERLOOPS = 16;

		private static Twofish_Algorithm tfalg = new Twofish_Algorithm();

		// If direction is 0, block blockToCopy of 'from' is copied to the start of 'to'.
		// Otherwise the first block of 'from' is copied to block blockToCopy of 'to'.
		// The rest of the target block is filled with 0x00.
		private static void blockCopy(sbyte[] to, sbyte[] from, int blockToCopy, int direction)
		{
			// Counts the blocks in from, rounding up: 17 bytes give 16/16+1 = 2 blocks and 16
			// bytes give 1. An empty array also gives 1, because -1/16 truncates to 0.
			int numBlockTotal = (from.Length - 1) / BLOCKSIZE + 1;
			int length = from.Length % BLOCKSIZE;

			// the last block
			if (blockToCopy + 1 == numBlockTotal)
			{
				// A length that is an exact multiple of 16 leaves remainder 0, yet the last block
				// is full. Only an empty source keeps length 0, so the whole target block becomes
				// zero padding.
				if (length == 0 && from.Length != 0)
				{
					length = BLOCKSIZE;
				}
			}
			else
			{
				// With direction 1 the source is one 16-byte block, so numBlockTotal is 1. Any
				// target index above 0 lands here and copies all 16 bytes.
				length = BLOCKSIZE;
			}

			if (direction == 0)
			{
				for (int i = 0; i < length; i++)
				{
					to[i] = from[blockToCopy * BLOCKSIZE + i];
				}
				for (int i2 = length; i2 < BLOCKSIZE; i2++)
				{
					to[i2] = 0x00;
				}
			}
			else
			{
				for (int i = 0; i < length; i++)
				{
					to[blockToCopy * BLOCKSIZE + i] = from[i];
				}
				for (int i2 = length; i2 < BLOCKSIZE; i2++)
				{
					to[blockToCopy * BLOCKSIZE + i2] = 0x00;
				}
			}
		}

		/// <summary>
		/// Returns the raw plaintext, zero padding included, sized to the ciphertext byte count.
		/// Returns null when the key is not 64 characters or makeKey throws ArgumentException.
		/// </summary>
		public static sbyte[] DecryptToByteArray(string cipheredHexString, string hexKey)
		{
			if (hexKey.Length != HEX_STRING_KEY_LENGTH)
			{
				return null;
			}

			object tfKey;
			try
			{
				tfKey = Twofish_Algorithm.makeKey(HexString.hexString2ByteArray(hexKey));
			}
			catch (ArgumentException) { return null; }
			// hexString2ByteArray returns null for odd-length or non-hex text, and reading
			// ciphered.Length on null throws NullReferenceException.
			sbyte[] ciphered = HexString.hexString2ByteArray(cipheredHexString);
			int cipheredLength = ciphered.Length;
			sbyte[] decrypted = new sbyte[cipheredLength];
			sbyte[] block = new sbyte[BLOCKSIZE];
			sbyte[] block16 = new sbyte[BLOCKSIZE];
			// Ceiling division: 32 bytes give 2 blocks, and 0 bytes give 0 blocks, so the result
			// is an empty array.
			int numBlock = (cipheredLength + BLOCKSIZE - 1) / BLOCKSIZE;
			for (int i = 0; i < numBlock; i++)
			{
				blockCopy(block16, ciphered, i, 0);
				// Undoes the sixteen encryption passes by decrypting sixteen times, feeding each
				// output back in as the next input; block ends up holding the final plaintext.
				for (int j = 0; j < NUMBERLOOPS; j++)
				{
					block = Twofish_Algorithm.blockDecrypt(block16, 0, tfKey);
					blockCopy(block16, block, 0, 0);
				}

				// Copy this block to the corresponding place for decrypted
				blockCopy(decrypted, block, i, 1);
			}

			return decrypted;
		}

		/// <summary>
		/// Runs the same decryption as DecryptToByteArray, then decodes the bytes as UTF-8 text.
		/// </summary>
		public static string DecryptToString(string cipheredHexString, string hexKey)
		{
			if (hexKey.Length != HEX_STRING_KEY_LENGTH)
			{
				return null;
			}

			object tfKey;
			try
			{
				tfKey = Twofish_Algorithm.makeKey(HexString.hexString2ByteArray(hexKey));
			}
			catch (ArgumentException) { return null; }

			sbyte[] ciphered = HexString.hexString2ByteArray(cipheredHexString);
			int cipheredLength = ciphered.Length;
			sbyte[] decrypted = new sbyte[cipheredLength];
			sbyte[] block = new sbyte[BLOCKSIZE];
			sbyte[] block16 = new sbyte[BLOCKSIZE];
			int numBlock = (cipheredLength + BLOCKSIZE - 1) / BLOCKSIZE;
			for (int i = 0; i < numBlock; i++)
			{
				blockCopy(block16, ciphered, i, 0);
				for (int j = 0; j < NUMBERLOOPS; j++)
				{
					block = Twofish_Algorithm.blockDecrypt(block16, 0, tfKey);
					blockCopy(block16, block, 0, 0);
				}

				// Copy this block to the corresponding place for decrypted
				blockCopy(decrypted, block, i, 1);
			}

			byte[] decryptedByteArray = HexString.sbyteArray2byteArray(decrypted);
			int length;
			// Stops at the first zero byte, which drops the padding that Encrypt adds; a plaintext
			// that itself contains a zero byte is cut at that point too.
			for (length = 0; length < decryptedByteArray.Length; length++)
			{
				if (decryptedByteArray[length] == 0x00)
				{
					break;
				}
			}
			// Trim also removes leading and trailing whitespace that was part of the original
			// text.
			return Encoding.UTF8.GetString(decryptedByteArray, 0, length).Trim();
		}

		/// <summary>
		/// Output is two uppercase hex characters per byte and is always a multiple of 32
		/// characters long. Returns null for a bad key.
		/// </summary>
		public static string Encrypt(sbyte[] plainByteArray, string hexKey)
		{
			if (hexKey.Length != HEX_STRING_KEY_LENGTH)
			{
				return null;
			}

			object tfKey;
			try
			{
				tfKey = Twofish_Algorithm.makeKey(HexString.hexString2ByteArray(hexKey));
			}
			catch (ArgumentException) { return null; }

			int plainLength = plainByteArray.Length;
			sbyte[] block = new sbyte[BLOCKSIZE];
			sbyte[] block16 = new sbyte[BLOCKSIZE];
			// There is always at least one block: empty input gives one block of zeros (32 hex
			// characters), and 20 bytes give 2 blocks.
			int numBlock = (plainLength - 1) / BLOCKSIZE + 1;
			sbyte[] cipherArray = new sbyte[numBlock * BLOCKSIZE];
			for (int i = 0; i < numBlock; i++)
			{
				blockCopy(block, plainByteArray, i, 0);
				// Chains sixteen encryptions of the same block; block16 keeps the last output, and
				// that is what gets stored.
				for (int j = 0; j < NUMBERLOOPS; j++)
				{
					block16 = Twofish_Algorithm.blockEncrypt(block, 0, tfKey);
					blockCopy(block, block16, 0, 0);
				}
				blockCopy(cipherArray, block16, i, 1);
			}

			return HexString.byteArray2HexString(cipherArray);
		}

		/// <summary>
		/// Works like the sbyte[] overload after UTF-8 encoding, but a wrong key length returns
		/// string.Empty while a key rejected by makeKey returns null.
		/// </summary>
		public static string Encrypt(string plainString, string hexKey)
		{
			sbyte[] plainByteArray = HexString.byteArray2sbyteArray(Encoding.UTF8.GetBytes(plainString));
			if (hexKey.Length != HEX_STRING_KEY_LENGTH)
			{
				return string.Empty;
			}

			object tfKey;
			try
			{
				tfKey = Twofish_Algorithm.makeKey(HexString.hexString2ByteArray(hexKey));
			}
			catch (ArgumentException) { return null; }

			int plainLength = plainByteArray.Length;
			sbyte[] block = new sbyte[BLOCKSIZE];
			sbyte[] block16 = new sbyte[BLOCKSIZE];
			int numBlock = (plainLength - 1) / BLOCKSIZE + 1;
			sbyte[] cipherArray = new sbyte[numBlock * BLOCKSIZE];
			for (int i = 0; i < numBlock; i++)
			{
				blockCopy(block, plainByteArray, i, 0);
				for (int j = 0; j < NUMBERLOOPS; j++)
				{
					block16 = Twofish_Algorithm.blockEncrypt(block, 0, tfKey);
					blockCopy(block, block16, 0, 0);
				}

				blockCopy(cipherArray, block16, i, 1);
			}

			return HexString.byteArray2HexString(cipherArray);
		}
	}
}
