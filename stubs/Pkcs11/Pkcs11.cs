// Stand-in for the PKCS#11 wrapper Net.Sf.Pkcs11 (not served): only the members that
// Daltatix.Crypto.XMLPkcs11 calls, handing the work on to Pkcs11Interop.
using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;
using CKM = Net.Sf.Pkcs11.Wrapper.CKM;
using CKO = Net.Sf.Pkcs11.Wrapper.CKO;

namespace Net.Sf.Pkcs11.Wrapper
{
    public enum CKO : ulong { DATA = 0, CERTIFICATE = 1, PUBLIC_KEY = 2, PRIVATE_KEY = 3, SECRET_KEY = 4 }

    /// <summary>A mechanism type; the values are the PKCS#11 CKM_ numbers.</summary>
    public enum CKM : ulong { RSA_PKCS = 1 }

    public enum UserType : ulong { CKU_USER = 1 }

    public struct CK_MECHANISM
    {
        public ulong mechanism;
    }
}

namespace Net.Sf.Pkcs11.Objects
{
    public class ObjectClassAttribute
    {
        public ObjectClassAttribute(CKO objectType) { ObjectType = objectType; }
        public CKO ObjectType { get; private set; }
    }

    public class ByteArrayAttribute
    {
        public ByteArrayAttribute(byte[] value) { Value = value; }
        public byte[] Value { get; private set; }
    }

    public class P11Object
    {
        public ObjectClassAttribute Class { get; internal set; }
        internal IObjectHandle Handle { get; private set; }

        internal static P11Object Read(ISession session, IObjectHandle handle)
        {
            CKO cls = (CKO)session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CLASS })[0].GetValueAsUlong();
            P11Object obj;
            switch (cls)
            {
                case CKO.CERTIFICATE:
                    obj = new X509PublicKeyCertificate { Value = ReadBytes(session, handle, CKA.CKA_VALUE) };
                    break;
                case CKO.PRIVATE_KEY:
                    // This stub reads every private key as an RSAPrivateKey and every public key
                    // as an RSAPublicKey, whatever its key type; Net.Sf.Pkcs11 picks the key class
                    // from the CKA_KEY_TYPE attribute.
                    obj = new RSAPrivateKey { Modulus = ReadBytes(session, handle, CKA.CKA_MODULUS) };
                    break;
                case CKO.PUBLIC_KEY:
                    obj = new RSAPublicKey();
                    break;
                case CKO.SECRET_KEY:
                    obj = new SecretKey();
                    break;
                default:
                    obj = new P11Object();
                    break;
            }
            obj.Class = new ObjectClassAttribute(cls);
            obj.Handle = handle;
            return obj;
        }

        private static ByteArrayAttribute ReadBytes(ISession session, IObjectHandle handle, CKA type)
        {
            return new ByteArrayAttribute(session.GetAttributeValue(handle, new List<CKA> { type })[0].GetValueAsByteArray());
        }
    }

    public class X509PublicKeyCertificate : P11Object
    {
        public ByteArrayAttribute Value { get; internal set; }
    }

    public class RSAPrivateKey : P11Object
    {
        public ByteArrayAttribute Modulus { get; internal set; }
    }

    public class RSAPublicKey : P11Object { }

    public class SecretKey : P11Object { }
}

namespace Net.Sf.Pkcs11
{
    public class Module : IDisposable
    {
        private IPkcs11Library library;

        private Module(IPkcs11Library library) { this.library = library; }

        public static Module GetInstance(string path)
        {
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            return new Module(factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, path, AppType.MultiThreaded));
        }

        public Slot[] GetSlotList(bool tokenPresent)
        {
            return library.GetSlotList(tokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent)
                .Select(s => new Slot(s)).ToArray();
        }

        /// <summary>Unloads the module; a second call does nothing.</summary>
        public void Dispose()
        {
            if (library != null)
            {
                library.Dispose();
                library = null;
            }
        }
    }

    public class Slot
    {
        internal readonly ISlot slot;
        internal Slot(ISlot slot) { this.slot = slot; }
        public ulong SlotId { get { return slot.SlotId; } }
    }

    public class Token
    {
        private readonly Slot slot;
        public Token(Slot slot) { this.slot = slot; }

        public Session OpenSession(bool readOnly)
        {
            return new Session(slot.slot.OpenSession(readOnly ? SessionType.ReadOnly : SessionType.ReadWrite));
        }

        public CKM[] MechanismList
        {
            get { return slot.slot.GetMechanismList().Select(m => (CKM)(ulong)m).ToArray(); }
        }
    }

    public class Session
    {
        private readonly ISession session;
        private bool loggedIn;
        internal Session(ISession session) { this.session = session; }

        public void Login(UserType userType, string pin)
        {
            session.Login((CKU)(ulong)userType, pin);
            loggedIn = true;
        }

        /// <summary>Logs out; when no user is logged in it does nothing.</summary>
        public void Logout()
        {
            if (loggedIn)
            {
                loggedIn = false;
                session.Logout();
            }
        }

        public void FindObjectsInit()
        {
            session.FindObjectsInit(new List<IObjectAttribute>());
        }

        public P11Object[] FindObjects(int maxCount)
        {
            return session.FindObjects(maxCount).Select(h => P11Object.Read(session, h)).ToArray();
        }

        public void FindObjectsFinal()
        {
            session.FindObjectsFinal();
        }

        private Mechanism signMechanism;
        private P11Object signKey;

        /// <summary>
        /// Here SignInit only records the mechanism and key, so the token sees them first in Sign;
        /// in Net.Sf.Pkcs11 SignInit itself calls C_SignInit on the token.
        /// </summary>
        public void SignInit(Mechanism mechanism, P11Object key)
        {
            signMechanism = mechanism;
            signKey = key;
        }

        public byte[] Sign(byte[] data)
        {
            return session.Sign(session.Factories.MechanismFactory.Create(signMechanism.CK_MECHANISM.mechanism), signKey.Handle, data);
        }
    }

    public class Mechanism
    {
        public Mechanism(CKM type) { CK_MECHANISM = new CK_MECHANISM { mechanism = (ulong)type }; }
        public CK_MECHANISM CK_MECHANISM { get; private set; }
    }
}
