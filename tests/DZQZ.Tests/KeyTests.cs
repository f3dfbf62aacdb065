using System;
using System.Drawing;
using System.IO;
using System.Text;
using DZQZ.CryptBase;
using DZQZ.SignBase;
using Xunit;

namespace DZQZ.Tests
{
    /// <summary>The seal, key and signature operations that run on the native stand-ins.</summary>
    public class KeyTests
    {
        readonly DZQZPdfUtil util = new DZQZPdfUtil();

        [Fact]
        public void GetSealImg_OfGoodSeal_GivesItsPictureWithTransparentBackground()
        {
            // The return value is only the result code. The picture comes back separately as
            // Base64 through GetOutFile.
            Assert.Equal(0, util.GetSealImg(Key.Seal(), 0));
            using (var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(util.GetOutFile()))))
            {
                Assert.True(bmp.Height >= 60);
                // A fully transparent corner pixel shows that the background behind the seal was
                // left unfilled.
                Assert.Equal(0, bmp.GetPixel(0, 0).A);
            }
        }

        [Fact]
        public void GetSealImg_OfBytesThatAreNoSeal_GivesTheParsersCodeAndMessage()
        {
            int code = util.GetSealImg(Convert.ToBase64String(Encoding.ASCII.GetBytes("no seal here")), 0);
            Assert.NotEqual(0, code);
            // The same failing code is kept for GetErrCode, and the message comes from the seal
            // parser.
            Assert.Equal(code, util.GetErrCode());
            Assert.Contains("电子印章结构错误", util.GetErrMsg());
        }

        [Fact]
        public void GetSealImgs_GivesThePictureOfTheListedSeal()
        {
            // The request is JSON carrying the Base64 seal and an empty list under the key
            // postion, spelled as it stands.
            byte[] png = signUtil.getSealImgs("{\"seal\":\"" + Key.Seal() + "\",\"postion\":[]}");
            Assert.NotNull(png);
            using (var bmp = new Bitmap(new MemoryStream(png)))
                Assert.True(bmp.Width > 0);
        }

        [Fact]
        public void GetSealImg_FromTheKey_NeedsTheRightPin()
        {
            // SaveValue is static state shared by every test that uses signUtil, so the device
            // settings are set here before the call. pwd is set back to empty at the end of the
            // test.
            SaveValue.container = ""; SaveValue.provider = ""; SaveValue.dwProvType = 2050;
            SaveValue.pwd = Key.Pin;
            byte[] png = signUtil.getSealImg();
            Assert.NotNull(png);
            using (var bmp = new Bitmap(new MemoryStream(png)))
                Assert.True(bmp.Height >= 60);

            SaveValue.pwd = "000000";
            // A wrong PIN gives null rather than an exception, and the login failure text is left
            // in errmsg.
            Assert.Null(signUtil.getSealImg());
            Assert.Contains("验证口令", signUtil.errmsg);
            SaveValue.pwd = "";
        }

        [Fact]
        public void SignData_GivesAnSm2SignatureThatOnlyVerifiesForItsData()
        {
            SaveValue.container = ""; SaveValue.provider = ""; SaveValue.dwProvType = 2050;
            byte[] data = Encoding.UTF8.GetBytes("data to sign");
            byte[] sig = signUtil.signData(data, Key.Pin);
            Assert.NotNull(sig);
            byte[] cert = Key.File("sm2_sign.cer");
            // The signature is checked in software against the key's signing certificate, and a
            // result of 0 means it matched.
            Assert.Equal(0, CryptoUtils.Crypt_SoftVerifySign(data, data.Length, 23, 2, sig, sig.Length, cert, cert.Length));
            byte[] other = Encoding.UTF8.GetBytes("other data");
            // The same signature over different bytes must be rejected, which shows the check
            // depends on the data.
            Assert.NotEqual(0, CryptoUtils.Crypt_SoftVerifySign(other, other.Length, 23, 2, sig, sig.Length, cert, cert.Length));
        }
    }
}
