using System;
using System.IO;
using DZQZ;
using DZQZ.CryptBase;

// A COM caller's part: open the key, stamp a PDF with a seal at a place, verify the output.
// Usage: Example.exe <pdf> <seal file> <out pdf> <pin> [x y page]
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("usage: Example.exe <pdf> <seal file> <out pdf> <pin> [x y page]");
            return 2;
        }
        int x = args.Length > 4 ? int.Parse(args[4]) : 100;
        int y = args.Length > 5 ? int.Parse(args[5]) : 100;
        int page = args.Length > 6 ? int.Parse(args[6]) : 1;

        IntPtr hProv = IntPtr.Zero;
        int ret = CryptoUtils.Crypt_OpenDevice(ref hProv, "", "", 2050, 0);
        if (ret == 0) ret = CryptoUtils.Crypt_Login(hProv, args[3]);
        Console.WriteLine("open and login: " + ret);
        if (ret != 0) return 1;

        var util = new DZQZPdfUtil();
        string seal = Convert.ToBase64String(File.ReadAllBytes(args[1]));
        int code = util.SignatureStamp(hProv.ToInt64(), seal, Path.GetFullPath(args[0]), Path.GetFullPath(args[2]), x, y, page);
        Console.WriteLine("SignatureStamp: " + code + " " + util.GetErrMsg());
        CryptoUtils.Crypt_CloseDevice(hProv);
        if (code != 0) return 1;

        code = util.VerifyStamp(Path.GetFullPath(args[2]));
        Console.WriteLine("VerifyStamp: " + code + " " + util.GetErrMsg());
        return code == 0 ? 0 : 1;
    }
}
