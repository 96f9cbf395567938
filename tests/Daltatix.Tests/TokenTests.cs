/*
 * Exercises PKCS#11 XML signing against a SoftHSM token that a shell script builds in a temporary
 * folder. TokenFixture runs that script once, points the process-wide SOFTHSM2_CONF variable at
 * the result, and keeps the token's certificate for comparison. The tests connect with the
 * fixture's module and PIN, sign, and verify. They also check that a token is still found when no
 * slot has ID 1, and that a wrong PIN is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Daltatix.Crypto;
using Xunit;

namespace Daltatix.Tests
{
    /// <summary>A SoftHSM token at slot ID 1, set up by stubs/softhsm/setup-token.sh, standing in for the USB token.</summary>
    public class TokenFixture : IDisposable
    {
        /// <summary>
        /// Path of the SoftHSM PKCS#11 library that every openConnection call in these tests loads.
        /// </summary>
        public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
        public const string Pin = "12345678";
        /// <summary>
        /// Holds the config, token store and cert.der written by the setup script; Dispose deletes
        /// it with everything inside.
        /// </summary>
        public readonly string Folder = Tools.TempFolder();
        public readonly X509Certificate2 Certificate;

        public TokenFixture()
        {
            // Climbs five directories from the test output folder to reach the repository's stubs
            // folder, so the script is found wherever the build output sits.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/softhsm/setup-token.sh"));
            Tools.Run("bash", script + " " + Folder + " " + Pin);
            // Set for the whole process, so every later openConnection reads this token store; it
            // must happen before any connection is opened.
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(Folder, "softhsm2.conf"));
            // The DER certificate written by the script; tests match the token's certificate
            // against it by thumbprint and by base64 content.
            Certificate = new X509Certificate2(File.ReadAllBytes(Path.Combine(Folder, "cert.der")));
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// xUnit builds one TokenFixture for this class, shares it across these tests, and disposes it
    /// after the last one.
    /// </summary>
    public class TokenTests : IClassFixture<TokenFixture>
    {
        private readonly TokenFixture token;
        public TokenTests(TokenFixture token) { this.token = token; }

        [Fact]
        public void SignOnTheTokenAndVerifyBehindTheXmlLicence()
        {
            XMLPkcs11 pkcs11 = new XMLPkcs11();
            // The test expects 0 for a successful connection and login; WrongPinIsRefused expects
            // -1 instead.
            Assert.Equal(0, pkcs11.openConnection(TokenFixture.Module, TokenFixture.Pin));
            Assert.True(pkcs11.IsLogin);
            Assert.Equal(token.Certificate.Thumbprint, pkcs11.X509Cert2.Thumbprint);

            byte[] signed = pkcs11.SignPkcs11(Encoding.UTF8.GetBytes("<HDon><DLHDon>Hóa đơn 42</DLHDon></HDon>"));

            string text = Encoding.UTF8.GetString(signed);
            Assert.Contains("<DLHDon>Hóa đơn 42</DLHDon>", text);
            Assert.Contains("<X509Certificate>" + Convert.ToBase64String(token.Certificate.RawData) + "</X509Certificate>", text);
            using (new LicenceFlag("ruleXML"))
            {
                // The token's self-made certificate counts only while it is a trusted root.
                Assert.False(pkcs11.Verify(signed));
                // Trusting the token's certificate as a CurrentUser root is what lets Verify
                // succeed; the finally removes it so a failed assert leaves nothing trusted for
                // later tests.
                Stores.Add(StoreName.Root, StoreLocation.CurrentUser, token.Certificate);
                try
                {
                    Assert.True(pkcs11.Verify(signed));
                }
                finally
                {
                    Stores.Remove(StoreName.Root, StoreLocation.CurrentUser, token.Certificate);
                }
            }
            // Outside the licence scope, with the root removed again, the same signature must
            // fail, as it must for a new instance that never connected.
            Assert.False(pkcs11.Verify(signed));
            Assert.False(new XMLPkcs11().Verify(signed));
        }

        [Fact]
        public void TokenOutsideSlotOneIsTaken()
        {
            // Two copies of the signing token at slot IDs 10 and 11; the free slot is then 2, so no slot has ID 1.
            string folder = Tools.TempFolder();
            // Kept so the finally block can restore the fixture's configuration for the other
            // tests.
            string conf = Environment.GetEnvironmentVariable("SOFTHSM2_CONF");
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            // Latin-1 maps each byte to one char and back unchanged, so the binary token file can
            // be searched and edited as text; Single requires exactly one token file holding the
            // slot ID.
            string signing = Directory.GetFiles(Path.Combine(token.Folder, "tokens"), "token.object", SearchOption.AllDirectories)
                .Single(f => latin1.GetString(File.ReadAllBytes(f)).Contains("00000001"));
            try
            {
                foreach (string id in new[] { "0000000a", "0000000b" })
                {
                    string copy = Path.Combine(folder, "tokens", id);
                    Directory.CreateDirectory(copy);
                    foreach (string file in Directory.GetFiles(Path.GetDirectoryName(signing)))
                        File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
                    string tokenObject = Path.Combine(copy, "token.object");
                    // Only the slot ID text changes; Latin-1 keeps every other byte and the file
                    // length the same.
                    File.WriteAllBytes(tokenObject, latin1.GetBytes(latin1.GetString(File.ReadAllBytes(tokenObject)).Replace("00000001", id)));
                }
                // The copied config differs only in pointing at the new folder in place of the
                // fixture's.
                File.WriteAllText(Path.Combine(folder, "softhsm2.conf"), File.ReadAllText(conf).Replace(token.Folder, folder));
                Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(folder, "softhsm2.conf"));

                XMLPkcs11 pkcs11 = new XMLPkcs11();
                Assert.Equal(0, pkcs11.openConnection(TokenFixture.Module, TokenFixture.Pin));
                byte[] signed = pkcs11.SignPkcs11(Encoding.UTF8.GetBytes("<Data />"));
                // Finding the fixture's certificate in the signature shows the token was picked up
                // in a slot other than ID 1.
                Assert.Contains(Convert.ToBase64String(token.Certificate.RawData), Encoding.UTF8.GetString(signed));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void WrongPinIsRefused()
        {
            Assert.Equal(-1, new XMLPkcs11().openConnection(TokenFixture.Module, "wrong-pin"));
        }
    }
}
