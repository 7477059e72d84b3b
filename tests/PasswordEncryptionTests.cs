/*
 * Checks the password encryption three ways: by running the PasswordEncryption tool with the
 * password on its input and reading what it prints, by having LNConnectionParameters decrypt the
 * password element of a connection, and by two edge cases of the encryption helpers. The expected
 * cipher text is the same constant LNServerStandIn uses.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dorveren.LN.Transfer.Tests
{
    public class PasswordEncryptionTests
    {
        [Fact]
        public void TheToolPrintsTheEncryptedPasswordAndConvertsItBack()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(TestSupport.BinFolder, "..", "..", "bin", "PasswordEncryption.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process tool = Process.Start(start))
            {
                tool.StandardInput.WriteLine("secret");
                // The empty line completes the tool's input after the password; ReadToEnd below
                // blocks until the tool closes its output, so the input must let it run to its
                // end.
                tool.StandardInput.WriteLine();
                // The output is read to its end before WaitForExit, so the tool cannot stall on a
                // full output pipe while the test waits for it to exit.
                string output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();

                Assert.Contains("The encrypted password is: 04E8B48DDE2C9CDD970A56843AE32CBC", output);
                Assert.Contains("Converted back: 'secret'", output);
            }
        }

        [Fact]
        public void TheServiceDecryptsTheStoredPasswordOfAConnection()
        {
            // The connection carries only a password element, which is enough for the Password
            // property to be decrypted.
            var parameters = new LN.LNConnectionParameters(LoadConnection(
                "<connection name='c'><itemRetriever><lnConnection><password>04E8B48DDE2C9CDD970A56843AE32CBC</password></lnConnection></itemRetriever></connection>"));

            Assert.Equal("secret", parameters.Password);
        }

        [Fact]
        public void AnEmptyCipherDecryptsToEmptyAndBytesCompareByTheirBits()
        {
            Assert.Equal("", Adapter4Erp.impl.util.encryption.PasswordEncryption.getDecryptedPasswords(""));
            // 0x80 as a byte and -128 as an sbyte have the same bits, so areEqual must treat them
            // as equal; 0x01 and 1 match trivially.
            Assert.True(Adapter4Erp.impl.util.encryption.BlockEncryption.areEqual(new byte[] { 0x80, 0x01 }, new sbyte[] { -128, 1 }));
        }

        private static System.Xml.XmlNode LoadConnection(string xml)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }
    }
}
