/*
 * Holds verification results. VerifyStatus pairs a data-validity flag with a CertificateStatus.
 * CertStatus records revocation, its reason, trust and expiry. Its flags start false and the
 * reason starts empty, so an unfilled object reads as not revoked, not trusted and not expired.
 */
using Daltatix.Crypto.Utils;

namespace Daltatix.Crypto.Common
{
    public class VerifyStatus
    {
        private bool validData = false;
        /// <summary>
        /// Left unset, this reads as CertificateStatus.Good, the enum's zero value.
        /// </summary>
        private CertificateStatus status;

        public bool ValidData
        {
            get { return validData; }
            set { validData = value; }
        }
        public CertificateStatus Status
        {
            get { return status; }
            set { status = value; }
        }
    }

    public class CertStatus
    {
        private bool revocation = false;
        private string revocationReason = "";
        private bool trust = false;
        private bool expire = false;
        public bool Revocation
        {
            get { return revocation; }
            set { revocation = value; }
        }
        public string RevocationReason
        {
            get { return revocationReason; }
            set { revocationReason = value; }
        }
        public bool Trust
        {
            get { return trust; }
            set { trust = value; }
        }
        public bool Expire
        {
            get { return expire; }
            set { expire = value; }
        }
    }
}
