/*
 * Works with PDF bytes: reading and writing files, and inspecting signatures with iTextSharp. Both
 * inspection methods parse the bytes with PdfReader and walk the names from
 * AcroFields.GetSignatureNames. For each name they call VerifySignature to get a PdfPkcs7. From it
 * they take either the first embedded certificate, converted by CertUtils.ToX509Certificate2, or
 * the signing date.
 */
using System;
using System.IO;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using iTextSharp.text.pdf;
using iTextSharp.text;


namespace Daltatix.Crypto.Utils
{
    public class PdfUtils
    {
        public static byte[] ReadPdfFromFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new System.ArgumentException("fileName is null.");
            if (!File.Exists(fileName))
                throw new System.ArgumentException("File not found. Check file input.");
            return File.ReadAllBytes(fileName);
        }

        public static bool WritePdfByteToFile(byte[] pdfData, string outFile)
        {
            if ((pdfData == null) || (pdfData.Length == 0))
                throw new System.ArgumentException("Pdf input is null. Please check input data.");
            if(string.IsNullOrEmpty(outFile))
                throw new System.ArgumentException("outFile is null.");

            if(File.Exists(outFile))
                System.Console.Write("");
            // FileMode.CreateNew throws IOException when outFile already exists, so this never
            // overwrites a file; the Exists check above does not change that.
            using (FileStream file = new FileStream(outFile, System.IO.FileMode.CreateNew))
            {
                file.Write(pdfData, 0, pdfData.Length);
            }
            return true;
        }

        /// <summary>
        /// Returns one certificate per signature whose first embedded certificate is non-null, in
        /// the order GetSignatureNames gives. An unsigned PDF gives an empty list. A signature with
        /// no certificates makes certs[0] throw IndexOutOfRangeException, which propagates.
        /// </summary>
        public static List<X509Certificate2> GetCertFromPDFSignature(byte[] signedData)
        {
            List<X509Certificate2> listCert = new List<X509Certificate2>();
            try
            {
                PdfReader reader = new PdfReader(signedData);
                AcroFields fields = reader.AcroFields;

                IList<string> signNames = fields.GetSignatureNames();
                for (int i = 0; i < signNames.Count; i++)
                {
                    string name = signNames[i];
                    // Neither method calls Verify on pkcs7, so certificates and dates are read as
                    // stored, whether or not the signature checks out.
                    PdfPkcs7 pkcs7 = fields.VerifySignature(name);
                    Org.BouncyCastle.X509.X509Certificate[] certs = pkcs7.Certificates;
                    Org.BouncyCastle.X509.X509Certificate bcCert = certs[0];
                    if (bcCert != null)
                    {
                        X509Certificate2 cer = Daltatix.Crypto.Utils.CertUtils.ToX509Certificate2(bcCert);
                        listCert.Add(cer);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return listCert;
        }


        /// <summary>
        /// With several signatures the loop overwrites cal each time, so the last name in the list
        /// wins. With no signatures the result is default(DateTime), which is DateTime.MinValue.
        /// </summary>
        public static DateTime GetDataSignedFromPDFSignature(byte[] signedData)
        {
            DateTime cal = new DateTime();
            try
            {
                PdfReader reader = new PdfReader(signedData);
                AcroFields fields = reader.AcroFields;

                IList<string> signNames = fields.GetSignatureNames();
                for (int i = 0; i < signNames.Count; i++)
                {
                    string name = signNames[i];
                    // These lines only write diagnostics to the console and do not affect the
                    // returned date.
                    System.Console.Out.WriteLine("Signature name: " + name);
                    System.Console.Out.WriteLine("Signature covers whole document: " + fields.SignatureCoversWholeDocument(name));
                    System.Console.Out.WriteLine("Document revision: " + fields.GetRevision(name) + " of " + fields.TotalRevisions);

                    PdfPkcs7 pkcs7 = fields.VerifySignature(name);
                    cal = pkcs7.SignDate;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return cal;
        }
    }

}
