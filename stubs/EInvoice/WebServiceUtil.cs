// Stand-in for CallWebService of the e-invoice client library (not served): a connection to one
// service of the e-invoice web service, posted to over HTTP.
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace CallWebService
{
    public class WebServiceUtil
    {
        public static WebService ConnectWebService(string serverAddress, string serviceName)
        {
            return new WebService(serverAddress.TrimEnd('/') + "/" + serviceName);
        }
    }

    public class WebService
    {
        private readonly string url;

        public WebService(string url)
        {
            this.url = url;
        }

        /// <summary>Posts the partner GUID and the encrypted command; returns the service's answer.</summary>
        public string ExecuteCommand(string partnerGUID, string encryptedData)
        {
            using (WebClient client = new WebClient())
            {
                NameValueCollection form = new NameValueCollection();
                form.Add("partnerGUID", partnerGUID);
                form.Add("encryptedData", encryptedData);
                return Encoding.UTF8.GetString(client.UploadValues(url, form));
            }
        }
    }
}
