/*
 * Builds fixed lists of native DLL locations to try: one for cryptoki.dll, starting with the bare
 * file name and then absolute install paths in the order added, and one for a System32 library.
 * Each call returns a new ArrayList, so changing one copy affects no other caller.
 */
using System.Collections;

namespace Daltatix.Crypto.Common
{
    public class Config
    {
        public static ArrayList ListDllHsm()
        {
            ArrayList list = new ArrayList();
            list.Add("cryptoki.dll");
            list.Add(@"C:\Program Files\SafeNet\Protect Toolkit C SDK\cryptoki.dll");
            list.Add(@"C:\Program Files (x86)\SafeNet\Protect Toolkit C SDK\cryptoki.dll");
            list.Add(@"C:\Program Files\Eracom\ProtectToolkit C SDK\bin\hsm\cryptoki.dll");
            
            return list;
        }
        public static ArrayList ListDllToken()
        {
            ArrayList list = new ArrayList();
            list.Add(@"C:\Windows\System32\DaltatixCA.dll");
            list.Add(@"C:\Windows\System32\DaltatixCA.dll");

            return list;
        }
    }
}
