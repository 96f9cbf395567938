// Stand-in for the e-invoice web service (WSPublicEHoaDon), which can't be had here. It listens on
// 127.0.0.1 and answers command 805 with the invoice XML files of a folder, named <invoice GUID>.xml.
// Usage: EInvoiceService <port> <invoice folder> <partner GUID>=<partner token> [...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using BSECUS;
using Newtonsoft.Json.Linq;
using VAN.eHoaDon.VN;

namespace EInvoiceService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: EInvoiceService <port> <invoice folder> <partner GUID>=<partner token> [...]");
                Environment.Exit(2);
            }
            Dictionary<string, string> partners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < args.Length; i++)
            {
                string[] pair = args[i].Split(new[] { '=' }, 2);
                partners[pair[0]] = pair[1];
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/WSPublicEHoaDon");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    answer = Answer(HttpUtility.ParseQueryString(reader.ReadToEnd()), partners, args[1]);
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static string Answer(System.Collections.Specialized.NameValueCollection form, Dictionary<string, string> partners, string folder)
        {
            string token;
            if (form["partnerGUID"] == null || !partners.TryGetValue(form["partnerGUID"], out token))
                return "Partner not found.";
            string text = CommandCodec.Decrypt(form["encryptedData"], token);
            if (text == null)
                return "Cannot decrypt the command with this partner's token.";
            JObject command = JObject.Parse(text);
            if ((int)command["CommandType"] != 805)
                return CommandCodec.Encrypt(CommandCodec.PackAnswer("Unknown command " + command["CommandType"] + ".", null), token);
            List<InvoiceSigned> invoices = command["CommandObject"].ToObject<List<InvoiceSigned>>();
            foreach (InvoiceSigned invoice in invoices)
            {
                string file = Path.Combine(folder, invoice.InvoiceGUID + ".xml");
                if (!File.Exists(file))
                    return CommandCodec.Encrypt(CommandCodec.PackAnswer("Invoice " + invoice.InvoiceGUID + " not found.", null), token);
                invoice.DataXML = File.ReadAllText(file, Encoding.UTF8);
            }
            return CommandCodec.Encrypt(CommandCodec.PackAnswer("", invoices), token);
        }
    }
}
