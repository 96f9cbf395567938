/*
 * Reads processor, disk and baseboard identifiers through WMI; each public getter passes a WMI
 * class and property name to ReadFirst and returns the string it finds.
 */
using System.Management;

namespace Daltatix.Crypto.Utils
{
    /// <summary>
    /// Reads the machine identifiers that a licence is bound to.
    /// </summary>
    public class HardwareInfo
    {
        public static string GetProcessorId()
        {
            return ReadFirst("Win32_Processor", "ProcessorId");
        }

        public static string GetHDDSerialNo()
        {
            return ReadFirst("Win32_DiskDrive", "SerialNumber");
        }

        public static string GetBoardProductId()
        {
            return ReadFirst("Win32_BaseBoard", "Product");
        }

        private static string ReadFirst(string wmiClass, string property)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
            {
                // The first instance with a non-null value wins, so of several disks only one
                // serial is used; with none the result is an empty string, not null.
                foreach (ManagementObject item in searcher.Get())
                {
                    object value = item[property];
                    if (value != null)
                        return value.ToString().Trim();
                }
            }
            return string.Empty;
        }
    }
}
