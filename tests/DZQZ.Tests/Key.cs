using System;
using System.IO;
using DZQZ.CryptBase;

namespace DZQZ.Tests
{
    /// <summary>The key stand-in's data beside the test assembly (stubs/ukey), opened as a COM caller opens it.</summary>
    static class Key
    {
        public const string Pin = "123456";
        public static string Dir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ukey");
        public static byte[] File(string name) => System.IO.File.ReadAllBytes(Path.Combine(Dir, name));
        public static string Seal(string name = "good.seal") => Convert.ToBase64String(File(name));

        public static IntPtr Open(uint provType = 2050)
        {
            IntPtr h = IntPtr.Zero;
            if (CryptoUtils.Crypt_OpenDevice(ref h, "", "", provType, 0) != 0 || CryptoUtils.Crypt_Login(h, Pin) != 0)
                throw new InvalidOperationException("key stand-in did not open");
            return h;
        }
    }
}
