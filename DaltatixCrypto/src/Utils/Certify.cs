/*
 * Certification levels whose values equal iTextSharp's PdfSignatureAppearance constants, so a
 * value can be cast to int and passed straight to iTextSharp.
 */
using iTextSharp.text.pdf;

namespace Daltatix.Crypto.Utils
{
    public enum Certify
    {
        Certified_Form_Filling_And_Annotations = PdfSignatureAppearance.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS,
        Not_Certified = PdfSignatureAppearance.NOT_CERTIFIED,
        Certified_Form_Filling = PdfSignatureAppearance.CERTIFIED_FORM_FILLING,
        Certified_No_Changes_Allowed = PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED
    }
}
