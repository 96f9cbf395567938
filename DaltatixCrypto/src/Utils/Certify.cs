using iTextSharp.text.pdf;

namespace Daltatix.Crypto.Utils
{
    public enum Certify
    {
        Certified_Form_Filling_And_Annotations = 3,
        Not_Certified = 0,
        Certified_Form_Filling = 2,
        Certified_No_Changes_Allowed = 1
    }
}
