/*
 * Reads a whole file into a byte array and writes a byte array to a file, checking the arguments
 * first.
 */
using System.IO;

namespace Daltatix.Crypto.Utils
{
    public class OOXmlUtils
    {
        public static byte[] ReadByteFromFile(string fileName)
        {
            // Both a blank name and a missing file throw NullReferenceException rather than an I/O
            // exception.
            if(string.IsNullOrEmpty(fileName))
                throw new System.NullReferenceException("File name is null");
            if(!File.Exists(fileName))
                throw new System.NullReferenceException("File not found. check file name.");
            return File.ReadAllBytes(fileName);
        }

        public static bool WriteToFile(byte[] data, string outFile)
        {
            if ((data == null) || (data.Length == 0))
                throw new System.ArgumentException("Data is null.", "data");
            // FileMode.Create truncates an existing file, so earlier output is overwritten without
            // warning.
            using (FileStream fstream = new FileStream(outFile, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                // Write(byte[]) emits the raw bytes with no length prefix. Flush pushes them to
                // the stream before the using block disposes it.
                BinaryWriter wwriter = new BinaryWriter(fstream);
                wwriter.Write(data);
                wwriter.Flush();
            }
            return true;
        }
    }
}
