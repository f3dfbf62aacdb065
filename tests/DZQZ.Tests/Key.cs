using System;
using System.Linq;
using System.IO;
using DZQZ.CryptBase;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace DZQZ.Tests
{
    /// <summary>The key stand-in's data beside the test assembly (stubs/ukey), opened as a COM caller opens it.</summary>
    static class Key
    {
        public const string Pin = "123456";
        public static string Dir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ukey");
        public static byte[] File(string name) => System.IO.File.ReadAllBytes(Path.Combine(Dir, name));
        public static string Seal(string name = "good.seal") => Convert.ToBase64String(File(name));

        /// <summary>good.seal with another validEnd, signed again by the seal maker (maker.key).</summary>
        public static string SealValidUntil(DateTime end)
        {
            // The seal is decoded as a sequence. Element 0 is the info to be signed, and its third
            // element holds the properties. seal[1] and seal[2] are carried into the new seal
            // unchanged.
            var seal = (Asn1Sequence)Asn1Object.FromByteArray(File("good.seal"));
            var info = (Asn1Sequence)seal[0];
            var property = ((Asn1Sequence)info[2]).ToArray();
            // The value is written as yyyyMMddHHmmss followed by Z. The fields of end are
            // formatted as they are, without converting them to UTC first.
            property[6] = new DerGeneralizedTime(end.ToString("yyyyMMddHHmmss") + "Z");
            var newInfo = new DerSequence(info[0], info[1], new DerSequence(property), info[3]);
            string pem = System.IO.File.ReadAllText(Path.Combine(Dir, "maker.key"));
            // This reads the PEM: lines starting with ----- are dropped, the remaining lines are
            // joined, and the result is Base64-decoded. Convert.FromBase64String skips whitespace,
            // so a leftover carriage return does no harm.
            var key = PrivateKeyFactory.CreateKey(Convert.FromBase64String(string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----")))));
            var signer = new SM2Signer();
            signer.Init(true, new ParametersWithID(key, System.Text.Encoding.ASCII.GetBytes("1234567812345678")));
            // Only the rebuilt info is signed, so the new signature covers the changed end time.
            // That signature replaces the last element of the seal.
            byte[] tbs = newInfo.GetEncoded();
            signer.BlockUpdate(tbs, 0, tbs.Length);
            return Convert.ToBase64String(new DerSequence(newInfo, seal[1], seal[2], new DerBitString(signer.GenerateSignature())).GetEncoded());
        }

        public static IntPtr Open(uint provType = 2050)
        {
            IntPtr h = IntPtr.Zero;
            // Because of the short-circuit, Login runs only when OpenDevice returned 0. Any
            // nonzero code from either call throws.
            if (CryptoUtils.Crypt_OpenDevice(ref h, "", "", provType, 0) != 0 || CryptoUtils.Crypt_Login(h, Pin) != 0)
                throw new InvalidOperationException("key stand-in did not open");
            return h;
        }
    }
}
