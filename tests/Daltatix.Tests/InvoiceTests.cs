using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TeltaRix;
using Xunit;

namespace Daltatix.Tests
{
    /// <summary>The stand-in e-invoice web service on 127.0.0.1, holding one invoice for one partner.</summary>
    public class InvoiceServiceFixture : IDisposable
    {
        public readonly string Address;
        public readonly string PartnerGuid = Guid.NewGuid().ToString();
        public readonly string PartnerToken = "token-" + Guid.NewGuid().ToString("N");
        public readonly string InvoiceGuid = Guid.NewGuid().ToString();
        private readonly string folder = Tools.TempFolder();
        private readonly Process service;

        public InvoiceServiceFixture()
        {
            // The file is named by the guid that the service looks invoices up by.
            File.WriteAllText(Path.Combine(folder, InvoiceGuid + ".xml"), XmlTests.Invoice(InvoiceGuid));
            int port = Tools.FreePort();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EInvoiceService.exe");
            // Arguments: port, invoice folder, and one partner as guid=token.
            service = Tools.Start("mono", exe + " " + port + " " + folder + " " + PartnerGuid + "=" + PartnerToken, folder);
            // The tests start only once the port accepts connections.
            Tools.WaitForPort(port);
            Address = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            service.Kill();
            service.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    [Collection("signer")]
    public class InvoiceTests : IClassFixture<InvoiceServiceFixture>
    {
        private readonly SignerFixture pki;
        private readonly InvoiceServiceFixture service;

        public InvoiceTests(SignerFixture pki, InvoiceServiceFixture service)
        {
            this.pki = pki;
            this.service = service;
        }

        private bool Verify(string token, string serial, string invoice)
        {
            // The instance is not kept: the constructor sets the static state that Verify reads.
            new DaltatixSignClass(service.Address, service.PartnerGuid, token, serial);
            return DaltatixSignClass.Verify(invoice);
        }

        [Fact]
        public void InvoiceHeldByTheServiceIsSigned()
        {
            Assert.True(Verify(service.PartnerToken, pki.Signer.Serial, service.InvoiceGuid));
            // Single asserts that exactly one invoice was signed.
            string signed = DaltatixSignClass.SignedInvoices.Single().DataXML;
            // The signature has to sit under DSCKS/NBan.
            Assert.Contains("<DSCKS><NBan><Signature", signed);
            Assert.True(new Daltatix.Crypto.Xml().Verify(System.Text.Encoding.UTF8.GetBytes(signed)));
        }

        [Fact]
        public void UnknownInvoiceWrongTokenNoGuidOrMissingCertificateFail()
        {
            // Unknown invoice, wrong token, malformed guid and unknown serial must each give
            // false.
            Assert.False(Verify(service.PartnerToken, pki.Signer.Serial, Guid.NewGuid().ToString()));
            Assert.False(Verify("wrong-token", pki.Signer.Serial, service.InvoiceGuid));
            Assert.False(Verify(service.PartnerToken, pki.Signer.Serial, "not a guid"));
            Assert.False(Verify(service.PartnerToken, "0123456789ABCDEF", service.InvoiceGuid));
        }
    }
}
