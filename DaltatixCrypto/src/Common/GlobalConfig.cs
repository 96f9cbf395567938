/*
 * Supplies fixed settings: a new one-item list holding the SysWOW64 library path, and a constant
 * web portal address string.
 */
using System.Collections.Generic;

namespace Daltatix.Crypto.Common
{
    public class GlobalConfig
    {
        public static List<string> lsDllName()
        {
            List<string> ls = new List<string>();
            ls.Add(@"C:\Windows\SysWOW64\DaltatixCA.dll");
            return ls;
        }

        public static string LinkWWebDaltatixCA()
        {
            return "http://www.signing-portal.example";
        }
    }
}
