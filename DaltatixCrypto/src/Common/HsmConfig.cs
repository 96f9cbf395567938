/*
 * Holds compile-time constants for the HSM library, slot, user and password, which are copied into
 * calling code when it is compiled.
 */
namespace Daltatix.Crypto.Common
{
    public class HsmConfig
    {
        public const string Dll = "Cryptoki.dll";
        public const int SlotId = 0;
        public const string Users = "HSMUSER";
        public const string Password = "<HSM_PASSWORD>";
    }
}
