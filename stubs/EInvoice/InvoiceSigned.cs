// Stand-in for VAN.eHoaDon.VN.InvoiceSigned of the e-invoice client library (not served):
// one invoice of a command 805 request or answer.
using System;

namespace VAN.eHoaDon.VN
{
    public class InvoiceSigned
    {
        public Guid InvoiceGUID { get; set; }
        public string DataXML { get; set; }
    }
}
