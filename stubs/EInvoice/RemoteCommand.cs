// Stand-in for BSECUS of the e-invoice client library (not served): commands packed as JSON and
// encrypted with the partner token. CommandCodec is shared with the stand-in web service.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BSECUS
{
    public class RemoteCommand
    {
        private readonly Func<string, string, string> executeCommand;
        private readonly string partnerGUID;
        private readonly string partnerToken;

        public RemoteCommand(Func<string, string, string> executeCommand, string partnerGUID, string partnerToken, int mode)
        {
            this.executeCommand = executeCommand;
            this.partnerGUID = partnerGUID;
            this.partnerToken = partnerToken;
        }

        /// <summary>Sends the command; returns "" and the answer's result, or the error text.</summary>
        public string TransferCommandAndProcessResult<T>(int commandType, object commandObject, out T result)
        {
            result = default(T);
            string request = CommandCodec.Encrypt(CommandCodec.PackCommand(commandType, commandObject), partnerToken);
            string answer = executeCommand(partnerGUID, request);
            string text = CommandCodec.Decrypt(answer, partnerToken);
            if (text == null)
                return string.IsNullOrEmpty(answer) ? "No answer from the service." : answer;
            JObject packet = JObject.Parse(text);
            string error = (string)packet["Error"];
            if (!string.IsNullOrEmpty(error))
                return error;
            result = packet["Result"].ToObject<T>();
            return "";
        }
    }

    public static class CommandCodec
    {
        public static string PackCommand(int commandType, object commandObject)
        {
            return JsonConvert.SerializeObject(new { CommandType = commandType, CommandObject = commandObject });
        }

        public static string PackAnswer(string error, object result)
        {
            return JsonConvert.SerializeObject(new { Error = error, Result = result });
        }

        /// <summary>AES-CBC under a key derived from the token, then an HMAC; base64 of IV, ciphertext and MAC.</summary>
        public static string Encrypt(string text, string token)
        {
            byte[] keys = DeriveKeys(token);
            using (Aes aes = Aes.Create())
            using (HMACSHA256 mac = new HMACSHA256(keys.Skip(32).ToArray()))
            {
                aes.Key = keys.Take(32).ToArray();
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] body = aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                return Convert.ToBase64String(body.Concat(mac.ComputeHash(body)).ToArray());
            }
        }

        /// <summary>The text, or null when the data was not made by Encrypt with this token.</summary>
        public static string Decrypt(string data, string token)
        {
            byte[] packet;
            try
            {
                packet = Convert.FromBase64String(data ?? "");
            }
            catch (FormatException)
            {
                return null;
            }
            if (packet.Length < 16 + 16 + 32)
                return null;
            byte[] keys = DeriveKeys(token);
            byte[] body = packet.Take(packet.Length - 32).ToArray();
            using (Aes aes = Aes.Create())
            using (HMACSHA256 mac = new HMACSHA256(keys.Skip(32).ToArray()))
            {
                if (!mac.ComputeHash(body).SequenceEqual(packet.Skip(body.Length)))
                    return null;
                aes.Key = keys.Take(32).ToArray();
                aes.IV = body.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(body, 16, body.Length - 16));
            }
        }

        private static byte[] DeriveKeys(string token)
        {
            using (SHA512 sha = SHA512.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(token ?? ""));
            }
        }
    }
}
