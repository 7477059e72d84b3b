/*
 * Encrypts or decrypts one block with BouncyCastle's TwofishEngine, converting between the
 * program's sbyte arrays and the byte arrays the engine uses. makeKey checks the key length and
 * wraps the key in a KeyParameter, which must be passed back as sessionKey to blockEncrypt or
 * blockDecrypt.
 */
using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Adapter4Erp.impl.util.encryption
{
	/// <summary>
	/// One 16-byte Twofish block at a time, with the cipher of BouncyCastle.
	/// </summary>
	public class Twofish_Algorithm
	{
		public static object makeKey(sbyte[] k)
		{
			if (k == null || (k.Length != 8 && k.Length != 16 && k.Length != 24 && k.Length != 32))
			{
				throw new ArgumentException("Incorrect key length");
			}
			return new KeyParameter(HexString.sbyteArray2byteArray(k));
		}

		public static sbyte[] blockEncrypt(sbyte[] input, int inOffset, object sessionKey)
		{
			return process(true, input, inOffset, sessionKey);
		}

		public static sbyte[] blockDecrypt(sbyte[] input, int inOffset, object sessionKey)
		{
			return process(false, input, inOffset, sessionKey);
		}

		private static sbyte[] process(bool encrypt, sbyte[] input, int inOffset, object sessionKey)
		{
			TwofishEngine engine = new TwofishEngine();
			// A new engine is built and keyed on every call, so no cipher state carries over
			// between blocks; a sessionKey that is not a KeyParameter throws InvalidCastException
			// here.
			engine.Init(encrypt, (KeyParameter)sessionKey);
			byte[] output = new byte[BlockEncryption.BLOCKSIZE];
			// inOffset indexes the converted copy of the whole input; one block is read from there
			// into output starting at 0.
			engine.ProcessBlock(HexString.sbyteArray2byteArray(input), inOffset, output, 0);
			return HexString.byteArray2sbyteArray(output);
		}
	}
}
