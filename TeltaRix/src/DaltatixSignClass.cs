using System;
using System.Collections.Generic;
using System.Text;
using BSECUS;
using VAN.eHoaDon.VN;
using Daltatix.Crypto;
using CallWebService;

namespace TeltaRix
{
    /// <summary>
    /// Holds partner credentials and server address in static fields, so constructing an instance
    /// sets them for every caller and the last construction wins. Verify leaves the signed invoices
    /// in SignedInvoices, or the reason it failed in ErrorMessage.
    /// </summary>
    public class DaltatixSignClass
    {
        public static string PartnerGUID;
        public static string PartnerToken;
        public static string ServerAddress = "https://ws.ehoadon.vn";
        public static string TokenCertificate;
        public static List<InvoiceSigned> SignedInvoices;
        public static string ErrorMessage;

        public DaltatixSignClass(string serveraddress, string partnerguid, string partnertoken, string certificate)
        {
            ServerAddress = serveraddress;
            PartnerGUID = partnerguid;
            PartnerToken = partnertoken;
            TokenCertificate = certificate;
        }

        static RemoteCommand BKRemoteCommand()
        {
            try
            {
                // A null connection makes this return null, and a throwing one passes its exception
                // on; Verify then fails inside its try and returns false.
                dynamic wsEHoaDonPublic = WebServiceUtil.ConnectWebService(ServerAddress, "WSPublicEHoaDon") ;

                if (wsEHoaDonPublic == null)
                {
                    return null;
                };
                return new RemoteCommand(
                     (guid, encryptedData) =>
                           wsEHoaDonPublic.ExecuteCommand(guid, encryptedData),
                    PartnerGUID, PartnerToken, 6);
            }
            catch (Exception)
            {
                throw;
            }

        }

        public static bool Verify(string InvoiceGUID)
        {
            SignedInvoices = null;
            ErrorMessage = "";
            try
            {
                var rmcmd = BKRemoteCommand();
                var errormess = "";

                try
                {
                    var invoice = new InvoiceSigned();
                    invoice.InvoiceGUID = new Guid(InvoiceGUID);

                    List<InvoiceSigned> invoices = new List<InvoiceSigned>();
                    List<InvoiceSigned> results = null;
                    invoices.Add(invoice);
                    // Sends a one-item list under command 805; an empty string back means success,
                    // any text is the error.
                    errormess = rmcmd.TransferCommandAndProcessResult(805, invoices, out results);

                    if (errormess.Length > 0)
                    {
                        ErrorMessage = errormess;
                        return false;
                    }
                    // Assumes the result list has at least one item; an empty list throws and ends
                    // in false.
                    var rxml = results[0].DataXML;
                    Xml bkxml = new Xml();
                    bkxml.loadCertificate(TokenCertificate);
                    bkxml.tagSaveResult = "HDon/DSCKS/NBan";
                    bkxml.tagSigning = "DLHDon";

                    foreach (var ins in results)
                    {
                        bkxml.idTagSigning = ins.InvoiceGUID.ToString();

                        // One invoice without XML fails the whole call even if earlier ones were
                        // already signed.
                        if (ins.DataXML == null)
                        {
                            return false;
                        }
                        // Signs the UTF-8 bytes and writes the signed XML back into the result
                        // object, which SignedInvoices hands to the caller.
                        var signedXml = bkxml.Sign(Encoding.UTF8.GetBytes(ins.DataXML));

                        ins.DataXML = Encoding.UTF8.GetString(signedXml);
                    }
                    SignedInvoices = results;

                    return errormess.Length == 0;
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                    return false;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }
        }
    }
}
