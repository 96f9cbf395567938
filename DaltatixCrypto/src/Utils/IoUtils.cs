/*
 * Provides the network helpers the crypto code depends on: raw HTTP POST with the full response
 * body read back, RFC 3161 time-stamp requests through BouncyCastle, and server-time lookups over
 * the daytime protocol or from an HTTP Date header. PostData and GetTSAResponse each write the
 * whole request body before reading the response into a byte array. GetTimestampToken builds and
 * checks a request and returns the encoded token. GetTimeStamp and both GetTime overloads return a
 * DateTime, and the time-stamp and daytime lookups fall back to DateTime.MinValue on failure.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using Daltatix.Crypto.DaltatixException;

namespace Daltatix.Crypto.Utils
{
	internal class IoUtils
	{
		/// <summary>
		/// Chunk size, in bytes, for each Read call in ToByteArray; it does not limit the total
		/// length read.
		/// </summary>
		public static readonly int BufferSize = 32768;

		/// <summary>
		/// Sends data as the POST body with the given Content-Type and Accept headers, then reads
		/// the whole response body through ToByteArray. Network and HTTP errors from
		/// GetRequestStream or GetResponse reach the caller.
		/// </summary>
		public static byte[] PostData(string url, byte[] data, string contentType, string accept)
		{
			HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
			webRequest.Method = "POST";
			webRequest.ContentType = contentType;
			webRequest.ContentLength = data.Length;
			webRequest.Accept = accept;
			// ContentLength is set before the request stream is opened, so exactly data.Length
			// bytes must be written.
			Stream requestStream = webRequest.GetRequestStream();
			requestStream.Write(data, 0, data.Length);
			requestStream.Close();

			// get response
			WebResponse response = webRequest.GetResponse();
			Stream responseStream = response.GetResponseStream();

			byte[] responseBody = ToByteArray(responseStream);

			responseStream.Close();

			return responseBody;
		}

		/// <summary>
		/// Reads the stream to its end in BufferSize chunks and returns the bytes. An empty stream
		/// gives an empty array.
		/// </summary>
		public static byte[] ToByteArray(Stream stream)
		{
			byte[] buf = new byte[BufferSize];
			MemoryStream bOut = new MemoryStream();
			int num;

			// Read returning 0 marks the end of the stream; a short read just writes fewer bytes
			// and the loop continues.
			while ((num = stream.Read(buf, 0, buf.Length)) > 0)
			{
				bOut.Write(buf, 0, num);
			}
			return bOut.ToArray();
		}
        /// <summary>
        /// Returns the generation time of a time-stamp token for bData, or DateTime.MinValue when
        /// the host fails the 200 ms TCP probe or any step throws. bData is sent as the message
        /// imprint under the SHA-1 identifier, so callers pass a SHA-1 digest rather than raw data.
        /// </summary>
        public static DateTime GetTimeStamp(string tsaUrl, byte[] bData)
        {
            try
            {
                Uri tsaUri = new Uri(tsaUrl);
                if (!IsConnected(tsaUri.Host, tsaUri.Port, 200))
                    return DateTime.MinValue;
                // create request
                TimeStampRequestGenerator requestGen = new TimeStampRequestGenerator();
                requestGen.SetCertReq(true);
                
                // The nonce is the fixed value 100, and SetCertReq(true) asks the authority to
                // include its signing certificate in the token.
                TimeStampRequest request = requestGen.Generate(TspAlgorithms.Sha1, bData, BigInteger.ValueOf(100));
                byte[] bRequest = request.GetEncoded();
                HttpWebRequest con = (HttpWebRequest)WebRequest.Create(tsaUrl);

                con.Method = "POST";
                con.ContentType = "application/timestamp-query";
                con.ContentLength = bRequest.Length;
                // Timeout is in milliseconds and covers getting the request stream and the
                // response.
                con.Timeout = 1000;
                // wrrite request
                Stream stream = con.GetRequestStream();
                stream.Write(bRequest, 0, bRequest.Length);
                stream.Close();
                // get response
                HttpWebResponse hwp = (HttpWebResponse)con.GetResponse();
                if (hwp == null)
                {
                    return DateTime.MinValue;
                }
                Stream responseStream = new BufferedStream(hwp.GetResponseStream());
                
                TimeStampResponse response = new TimeStampResponse(responseStream);
                responseStream.Close();
                // The response is not checked against the request here; only the token's GenTime
                // is read.
                return response.TimeStampToken.TimeStampInfo.GenTime;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        private static bool IsConnected(string url, int port, int waitTime)
        {
            Socket socket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork,System.Net.Sockets.SocketType.Stream,System.Net.Sockets.ProtocolType.Tcp);
            try
            {
                IAsyncResult result = socket.BeginConnect(url.Replace("http://", ""), port, null, null);
                return result.AsyncWaitHandle.WaitOne(waitTime, true);
            }
            finally
            {
                socket.Close();
            }
        }
        /// <summary>
        /// Reads one line from the daytime service on port 13 and parses it by fixed character
        /// positions into a DateTime. It returns DateTime.MinValue when the connection fails, the
        /// line is shorter than 47 characters, the label at offset 38 is not UTC(NIST), or the flag
        /// at offset 30 is not "0".
        /// </summary>
        public static System.DateTime GetTime(string Host)
        {
            string ajd;
            int mjd, yy, mm, dd, hh, mn, ss;

            try { var client = new System.Net.Sockets.TcpClient(Host, 13);  // 13 is the time daytime Service.
                var stream = new System.IO.StreamReader(client.GetStream());
                ajd = stream.ReadToEnd();
                stream.Close();
            }
            catch { return System.DateTime.MinValue; }

            if (ajd.Length < 47 || ajd.Substring(38, 9) != "UTC(NIST)") return System.DateTime.MinValue;

            if (ajd.Substring(30, 1) != "0") return System.DateTime.MinValue;

            // Field positions: MJD at 1 to 5, two-digit year at 7, month at 10, day at 13, hour at
            // 16, minute at 19, second at 22. Convert.ToInt32 throws on non-digits, and that
            // exception is not caught.
            mjd = System.Convert.ToInt32(ajd.Substring(1, 5));
            yy = System.Convert.ToInt32(ajd.Substring(7, 2));
            mm = System.Convert.ToInt32(ajd.Substring(10, 2));
            dd = System.Convert.ToInt32(ajd.Substring(13, 2));
            hh = System.Convert.ToInt32(ajd.Substring(16, 2));
            mn = System.Convert.ToInt32(ajd.Substring(19, 2));
            ss = System.Convert.ToInt32(ajd.Substring(22, 2));

            // The century comes from the MJD and not from the two-digit year. For example, mjd
            // 60000 with yy 23 gives 2023, while mjd 51000 with yy 98 gives 1998.
            if (mjd < 15020) return System.DateTime.MinValue;

            // Add the century from the modified Julian day
            if (mjd > 51544)
            {
                yy = yy + 2000;
            }
            else
            {
                yy = yy + 1900;
            }

            return new System.DateTime(yy, mm, dd, hh, mn, ss);
        }
        /// <summary>
        /// POSTs data and takes the time from the response's Date header instead of reading the
        /// body. Convert.ToDateTime turns that header into a local time, which is shifted and then
        /// converted to UTC.
        /// </summary>
        public static DateTime GetTime(string url, byte[] data, string contentType, string accept)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "POST";
            webRequest.ContentType = contentType;
            webRequest.ContentLength = data.Length;
            webRequest.Accept = accept;
            Stream requestStream = webRequest.GetRequestStream();
            requestStream.Write(data, 0, data.Length);
            requestStream.Close();

            // get response
            HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
            DateTime dtServer = Convert.ToDateTime(response.GetResponseHeader("Date"));
            response.Close();
            // Subtracts 7 minutes and 4 seconds before the UTC conversion. A parsed 10:07:04
            // becomes 10:00:00.
            DateTime dt=dtServer.AddMinutes(-7);
            dt=dt.AddSeconds(-4);
            return dt.ToUniversalTime();
        }

        /// <summary>
        /// Builds a SHA-1 time-stamp request with the given policy OID, sends it through
        /// GetTSAResponse, and returns the DER-encoded token. It throws when validation fails, the
        /// response carries failure info, or no token is returned.
        /// </summary>
        public static byte[] GetTimestampToken(String tsaURL, String tsaUserName, String tsaPassword, byte[] imprint)
        {
            TimeStampRequestGenerator tsqGenerator = new TimeStampRequestGenerator();
            tsqGenerator.SetCertReq(true);
            tsqGenerator.SetReqPolicy("1.3.6.1.4.1.601.10.3.1");
            // The current tick count serves as the nonce, so each request carries a different
            // value.
            BigInteger nonce = BigInteger.ValueOf(DateTime.Now.Ticks);
            TimeStampRequest request = tsqGenerator.Generate(X509ObjectIdentifiers.IdSha1.Id, imprint, nonce);

            byte[] requestBytes = request.GetEncoded();

            byte[] respBytes = GetTSAResponse(tsaURL, tsaUserName, tsaPassword, requestBytes);

            TimeStampResponse response = new TimeStampResponse(respBytes);
            // Validate throws when the response does not match this request, for example when the
            // nonce or imprint differs.
            response.Validate(request);
            PkiFailureInfo failure = response.GetFailInfo();


            // A null PkiFailureInfo counts as code 0, meaning no failure.
            int value = (failure == null) ? 0 : failure.IntValue;
            if (value != 0)
            {
                throw new Exception(("Invalid TSA '" + tsaURL + "' response, code " + value));
            }

            TimeStampToken token = response.TimeStampToken;
            if (token == null)
            {
                throw new Exception("TSA '" + tsaURL + "' failed to return  time stamp token");
            }
            return token.GetEncoded();
		}

		/// <summary>
		/// POSTs the encoded time-stamp query and returns the raw response body. Basic credentials
		/// are attached only when tsaUserName is non-empty, and tsaURL also serves as the
		/// credential's domain.
		/// </summary>
		protected static byte[] GetTSAResponse(string tsaURL, string tsaUserName, string tsaPassword, byte[] requestBytes)
		{
			HttpWebRequest con = (HttpWebRequest)HttpWebRequest.Create(tsaURL);
			con.ContentType = "application/timestamp-query";
			con.ContentLength = requestBytes.Length;
			con.Method = "POST";
			if ((tsaUserName != null) && (tsaUserName != ""))
			{
				CredentialCache mycache = new CredentialCache();
				mycache.Add(new Uri(tsaURL), "Basic", new NetworkCredential(tsaUserName, tsaPassword, tsaURL));
				con.Credentials = mycache;
			}

			Stream inp = con.GetRequestStream();
			inp.Write(requestBytes, 0, requestBytes.Length);
			inp.Close();
			WebResponse response = con.GetResponse();

			Stream responseStream = response.GetResponseStream();

			// Read the stream.
			byte[] buff = new byte[4096];
			int read;
			byte[] data;

			using (MemoryStream memStream = new MemoryStream())
			{
				// The last pass reads 0 bytes and writes nothing before the loop ends.
				do {
					read = responseStream.Read(buff, 0, buff.Length);
					memStream.Write(buff, 0, read);
				} while (read != 0);

				data = memStream.ToArray();
			}

			response.Close();

			return data;
		}

        /// <summary>
        /// Decodes Base64 and reads the bytes as UTF-8. FromBase64String throws FormatException on
        /// invalid input.
        /// </summary>
        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }
	}
}
