using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Daltatix.Crypto;
using Xunit;

namespace Daltatix.Tests
{
    /// <summary>A SoftHSM token at slot ID 1, set up by stubs/softhsm/setup-token.sh, standing in for the USB token.</summary>
    public class TokenFixture : IDisposable
    {
        public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
        public const string Pin = "12345678";
        public readonly string Folder = Tools.TempFolder();
        public readonly X509Certificate2 Certificate;

        public TokenFixture()
        {
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/softhsm/setup-token.sh"));
            Tools.Run("bash", script + " " + Folder + " " + Pin);
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(Folder, "softhsm2.conf"));
            Certificate = new X509Certificate2(File.ReadAllBytes(Path.Combine(Folder, "cert.der")));
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class TokenTests : IClassFixture<TokenFixture>
    {
        private readonly TokenFixture token;
        public TokenTests(TokenFixture token) { this.token = token; }

        [Fact]
        public void SignOnTheTokenAndVerifyBehindTheXmlLicence()
        {
            XMLPkcs11 pkcs11 = new XMLPkcs11();
            Assert.Equal(0, pkcs11.openConnection(TokenFixture.Module, TokenFixture.Pin));
            Assert.True(pkcs11.IsLogin);
            Assert.Equal(token.Certificate.Thumbprint, pkcs11.X509Cert2.Thumbprint);

            byte[] signed = pkcs11.SignPkcs11(Encoding.Default.GetBytes("<HDon><DLHDon>42</DLHDon></HDon>"));

            string text = Encoding.Default.GetString(signed);
            Assert.Contains("<X509Certificate>" + Convert.ToBase64String(token.Certificate.RawData) + "</X509Certificate>", text);
            using (new LicenceFlag("ruleXML"))
                Assert.True(pkcs11.Verify(signed));
            Assert.False(pkcs11.Verify(signed));
        }

        [Fact]
        public void WrongPinIsRefused()
        {
            Assert.Equal(-1, new XMLPkcs11().openConnection(TokenFixture.Module, "wrong-pin"));
        }
    }
}
