/*
 * Wraps BlockEncryption with a fixed key held in the class to turn a password into hex ciphertext
 * and back, rethrowing any failure as ArgumentException. Main does a console round trip: it
 * encrypts a typed password, prints the result, then decrypts it and prints the text in quotes.
 */
using System;

namespace Adapter4Erp.impl.util.encryption
{
	public class PasswordEncryption
	{
		/// <summary>
		/// Both methods use this one value, so text encrypted here decrypts only with the same key.
		/// </summary>
		private static string mEncryptionKey = "0000000000000000000000000000000000000000000000000000000000000000";

		/// <summary>
		/// A key rejected inside Encrypt yields null or string.Empty rather than an exception.
		/// </summary>
		public static string getEncryptionPassword(string pPlainPassword)
		{
			try
			{
				return BlockEncryption.Encrypt(pPlainPassword, mEncryptionKey);
			}
			catch (Exception ex)
			{
				throw new ArgumentException("Password encryption failed", ex);
			}
		}

		public static string getDecryptedPasswords(string pEncryptedPassword)
		{
			try
			{
				return BlockEncryption.DecryptToString(pEncryptedPassword, mEncryptionKey);
			}
			catch (Exception ex)
			{
				throw new ArgumentException("Password decryption failed", ex);
			}
		}

		public static void Main(string[] argv)
		{
			Console.Out.WriteLine("Password Encryption utility:");
			Console.Out.WriteLine("");

			Console.Out.Write("Insert a plain password: ");
			string encPsw = "";
			try
			{
				// If an IOException is caught, encPsw stays empty; decrypting empty text gives
				// zero blocks and an empty string.
				encPsw = getEncryptionPassword(Console.ReadLine());
			}
			catch (System.IO.IOException ex)
			{
				Console.WriteLine(ex);
			}
			Console.Out.WriteLine("");
			Console.Out.WriteLine("");
			Console.Out.WriteLine("The encrypted password is: " + encPsw + "");
			Console.Out.WriteLine("Converted back: '" + getDecryptedPasswords(encPsw) + "'");
			// Waits for a final line of input so the console output stays visible.
			Console.ReadLine();
		}
	}
}
