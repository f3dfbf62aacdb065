/*
 * Runs the DZQZPdfUtil signing, checking, info and deletion operations on seals, PINs and files
 * that Key supplies. Most tests open a device handle with Key.Open and pass it as a long. They
 * close it in a finally with CryptoUtils.Crypt_CloseDevice, so the device is closed even when an
 * assertion fails; SignatureStampEx instead opens the key itself from a PIN. Each signed output is
 * checked again through VerifyStamp, VerifyStampEx or GetPdfInfo, whose per-signature results are
 * read from GetErrMsg. Results and AssertAllUnchanged turn that JSON into one object per
 * signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DZQZ.Tests
{
    /// <summary>The signing and checking operations, as a COM caller calls them, on the key stand-in.</summary>
    public class SigningTests
    {
        readonly DZQZPdfUtil util = new DZQZPdfUtil();

        /// <summary>
        /// Writes the built PDF to a fresh temp path, for the calls that take a file path rather
        /// than Base64.
        /// </summary>
        string PdfFile(params string[] pages)
        {
            string path = TestFiles.TempPath("in.pdf");
            File.WriteAllBytes(path, TestFiles.Pdf(pages));
            return path;
        }

        /// <summary>Stamps a PDF file with a seal (Base64) through SignatureStamp on an opened key.</summary>
        string Stamp(string seal = null, string pdf = null)
        {
            // Both paths are unique per call, so one test can stamp several times without
            // overwriting. Without arguments, it stamps Key.Seal() on a one-page PDF at 100,100,
            // which GetPdfInfo_OnSignedPdf later reads back as the position.
            string outPath = TestFiles.TempPath("signed.pdf");
            IntPtr h = Key.Open();
            try
            {
                Assert.Equal(0, util.SignatureStamp(h.ToInt64(), seal ?? Key.Seal(), pdf ?? PdfFile("contract text"), outPath, 100, 100));
            }
            finally { DZQZ.CryptBase.CryptoUtils.Crypt_CloseDevice(h); }
            return outPath;
        }

        /// <summary>The verification results in GetErrMsg (a JSON list of JSON texts).</summary>
        List<JObject> Results(string json) => JArray.Parse(json).Select(t => JObject.Parse((string)t)).ToList();

        void AssertAllUnchanged(string json, int count)
        {
            // The number of results must equal the number of signatures. Every errCode must be 0,
            // which the first test pairs with the unchanged-document text.
            var results = Results(json);
            Assert.Equal(count, results.Count);
            Assert.All(results, r => Assert.Equal(0, (int)r["errCode"]));
        }

        [Fact]
        public void SignatureStamp_ThenVerifyStamp_ReportsTheSealAndAnUnchangedDocument()
        {
            string signed = Stamp();
            // Single() requires exactly one signature in the list.
            Assert.Equal(0, util.VerifyStamp(signed));
            JObject r = Results(util.GetErrMsg()).Single();
            Assert.Equal(0, (int)r["errCode"]);
            Assert.Equal("自应用本签章以来，文档未被修改！", (string)r["resultStr"]);

            // VerifyStampTempEx returns the code and the same JSON list as a tuple.
            var tuple = util.VerifyStampTempEx(signed);
            Assert.Equal(0, tuple.Item1);
            Assert.Equal(0, (int)Results(tuple.Item2).Single()["errCode"]);
        }

        [Fact]
        public void Verify_FindsChangesExpiredSealsAndMissingSignatures()
        {
            byte[] signed = File.ReadAllBytes(Stamp());
            signed[11] ^= 1; // a byte of the header comment, inside the signed range
            string changed = TestFiles.TempPath("changed.pdf");
            File.WriteAllBytes(changed, signed);
            // VerifyStamp still returns 0 for a changed file. The change shows only in resultStr
            // of the one result.
            Assert.Equal(0, util.VerifyStamp(changed));
            Assert.Contains("被篡改", (string)Results(util.GetErrMsg()).Single()["resultStr"]);

            // Signing with this seal succeeds inside Stamp, but checking the signature must give
            // errCode 0x1006.
            Assert.Equal(0, util.VerifyStamp(Stamp(Key.Seal("expired.seal"))));
            Assert.Equal(0x1006, (int)Results(util.GetErrMsg()).Single()["errCode"]);

            // valid when signed, expired when checked
            DateTime end = DateTime.Now.AddSeconds(3);
            // The seal is valid for three more seconds, so stamping succeeds. The loop after it
            // waits until one second past that end before checking.
            string expiresSoon = Stamp(Key.SealValidUntil(end));
            while (DateTime.Now < end.AddSeconds(1)) System.Threading.Thread.Sleep(200);
            // The signature was valid when made but is checked after the seal's end, so the result
            // is 0x1001 rather than 0.
            Assert.Equal(0, util.VerifyStamp(expiresSoon));
            JObject late = Results(util.GetErrMsg()).Single();
            Assert.Equal(0x1001, (int)late["errCode"]);
            Assert.Equal("签章日期错误或印章已经失效！", (string)late["resultStr"]);

            string unsigned = PdfFile("nothing signed");
            // A PDF with no signature gives 650 from each verify form: the path form, the tuple
            // form (also kept for GetErrCode) and the Base64 form.
            Assert.Equal(650, util.VerifyStamp(unsigned));
            Assert.Equal(650, util.VerifyStampTempEx(unsigned).Item1);
            Assert.Equal(650, util.GetErrCode());
            Assert.Equal(650, util.VerifyStampEx(Convert.ToBase64String(File.ReadAllBytes(unsigned))));
        }

        [Fact]
        public void SignatureStamp_WithSealThatDoesNotListTheKey_IsRefused()
        {
            string outPath = TestFiles.TempPath("refused.pdf");
            IntPtr h = Key.Open();
            // The refused call returns a non-zero code and leaves its message in GetErrMsg.
            int code = util.SignatureStamp(h.ToInt64(), Key.Seal("nocert.seal"), PdfFile("text"), outPath, 100, 100);
            DZQZ.CryptBase.CryptoUtils.Crypt_CloseDevice(h);
            Assert.NotEqual(0, code);
            Assert.Contains("当前Usbkey不能盖章", util.GetErrMsg());
        }

        [Fact]
        public void SignatureStampEx_OpensTheKeyItself_ForSm2SealsAndRsaPictures()
        {
            string pdf = TestFiles.PdfBase64("contract text");
            // SignatureStampEx takes the seal, a Base64 PDF, an out path, the PIN and x,y. It
            // leaves the signed PDF as Base64 in GetOutFile, which VerifyStampEx checks directly.
            Assert.Equal(0, util.SignatureStampEx(Key.Seal(), pdf, TestFiles.TempPath("ex.pdf"), Key.Pin, 100, 100));
            Assert.Equal(0, util.VerifyStampEx(util.GetOutFile()));
            AssertAllUnchanged(util.GetErrMsg(), 1);

            string picture = Convert.ToBase64String(Key.File("seal.png"));
            // The longer overload signs with a bare picture instead of a seal. Its single result
            // carries texts that differ from the seal case, in resultStr and errMssage as the JSON
            // spells them.
            Assert.Equal(0, util.SignatureStampEx(picture, pdf, TestFiles.TempPath("rsa.pdf"), Key.Pin, 100, 100, 1, "", 1, ""));
            Assert.Equal(0, util.VerifyStampEx(util.GetOutFile()));
            JObject rsa = Results(util.GetErrMsg()).Single();
            Assert.Equal(0, (int)rsa["errCode"]);
            Assert.Equal("本文档自签章以来未被修改！", (string)rsa["resultStr"]);
            Assert.Equal("验证成功！", (string)rsa["errMssage"]);
        }

        [Fact]
        public void SignatureStampEx_WithWrongPin_FailsWithTheKeysMessage()
        {
            // With a wrong PIN, the returned code and GetErrCode must agree, and the message must
            // mention PIN.
            int code = util.SignatureStampEx(Key.Seal(), TestFiles.PdfBase64("x"), TestFiles.TempPath("pin.pdf"), "000000", 100, 100);
            Assert.NotEqual(0, code);
            Assert.Equal(code, util.GetErrCode());
            Assert.Contains("PIN", util.GetErrMsg());
        }

        [Fact]
        public void SignatureStampEx1_SignsEachSealInTurn_AndRejectsBadInput()
        {
            string seal = Key.Seal();
            // Each entry gives the seal as yz and pageNum, x and y as strings. Here one seal goes
            // on each page of a two-page PDF.
            string qzList = "[{\"yz\":\"" + seal + "\",\"pageNum\":\"1\",\"x\":\"100\",\"y\":\"100\"},"
                          + "{\"yz\":\"" + seal + "\",\"pageNum\":\"2\",\"x\":\"300\",\"y\":\"200\"}]";
            IntPtr h = Key.Open();
            // A MemoryAppender on the log4net repository of the DZQZPdfUtil assembly catches the
            // messages it logs. The finally resets the repository even if an assertion fails.
            var log = new log4net.Appender.MemoryAppender();
            var repository = log4net.LogManager.GetRepository(typeof(DZQZPdfUtil).Assembly);
            log4net.Config.BasicConfigurator.Configure(repository, log);
            try
            {
                Assert.Equal(0, util.SignatureStampEx1(TestFiles.PdfBase64("one", "two"), h.ToInt64(), qzList));
                // Single() requires one success message for the whole two-seal call. It must end
                // with the length of the same Base64 that GetOutFile returns.
                string logged = log.GetEvents().Select(e => e.RenderedMessage).Single(m => m.StartsWith("签章成功"));
                // Resetting here stops the calls below from being logged.
                repository.ResetConfiguration();
                Assert.EndsWith("outfileBase64Str.len:" + util.GetOutFile().Length, logged);
                Assert.Equal(0, util.VerifyStampEx(util.GetOutFile()));
                AssertAllUnchanged(util.GetErrMsg(), 2);

                // The middle entry's x of 5000 lies far beyond an A4 page, which is 595 points
                // wide. The call must return -1 as a whole, though the entries before and after it
                // are valid.
                string failsInTheMiddle = "[{\"yz\":\"" + seal + "\",\"pageNum\":\"1\",\"x\":\"100\",\"y\":\"100\"},"
                                        + "{\"yz\":\"" + seal + "\",\"pageNum\":\"1\",\"x\":\"5000\",\"y\":\"100\"},"
                                        + "{\"yz\":\"" + seal + "\",\"pageNum\":\"2\",\"x\":\"100\",\"y\":\"100\"}]";
                Assert.Equal(-1, util.SignatureStampEx1(TestFiles.PdfBase64("one", "two"), h.ToInt64(), failsInTheMiddle));

                // Input that is not a usable PDF and an empty seal list both give 60.
                Assert.Equal(60, util.SignatureStampEx1("abcde", h.ToInt64(), qzList));
                Assert.Equal(60, util.SignatureStampEx1(TestFiles.PdfBase64("one"), h.ToInt64(), "[]"));
            }
            finally { repository.ResetConfiguration(); DZQZ.CryptBase.CryptoUtils.Crypt_CloseDevice(h); }
        }

        [Fact]
        public void SignatureFileStamp_SignsEveryPlace_ThenFileStamp0ReusesThem()
        {
            // This form takes one seal and a postion list (spelled as the JSON key is read) of X,
            // Y and PageNum strings.
            string qzList = "{\"seal\":\"" + Key.Seal() + "\",\"postion\":[{\"X\":\"100\",\"Y\":\"100\",\"PageNum\":\"1\"},{\"X\":\"200\",\"Y\":\"300\",\"PageNum\":\"2\"}]}";
            string pdf = PdfFile("one", "two");
            IntPtr h = Key.Open();
            try
            {
                string out1 = TestFiles.TempPath("places.pdf");
                // GetPdfInfo then lists two signatures, one per place, each named with the
                // dySignature prefix.
                Assert.Equal(0, util.SignatureFileStamp(h.ToInt64(), pdf, out1, qzList, 3, 2050));
                Assert.Equal(0, util.GetPdfInfo(out1, "places.pdf", 1));
                var names = JObject.Parse(util.GetErrMsg())["signatureInfo"].Select(s => (string)s["signedName"]).ToList();
                Assert.Equal(2, names.Count);
                Assert.All(names, n => Assert.StartsWith("dySignature", n));
                Assert.Equal(0, util.VerifyStamp(out1));
                AssertAllUnchanged(util.GetErrMsg(), 2);

                string out0 = TestFiles.TempPath("places0.pdf");
                // This call gives no places, yet two unchanged signatures are expected again, the
                // count from the SignatureFileStamp call above. The two calls therefore run in
                // this order on the same util.
                Assert.Equal(0, util.SignatureFileStamp0(h.ToInt64(), pdf, out0, Key.File("seal.png")));
                Assert.Equal(0, util.VerifyStamp(out0));
                AssertAllUnchanged(util.GetErrMsg(), 2);

                // The four-argument overload with the JSON text null gives -2, and text that is
                // not JSON gives -1.
                Assert.Equal(-2, util.SignatureFileStamp(h.ToInt64(), pdf, out1, "null"));
                Assert.Equal(-1, util.SignatureFileStamp(h.ToInt64(), pdf, out1, "{not json"));
            }
            finally { DZQZ.CryptBase.CryptoUtils.Crypt_CloseDevice(h); }
        }

        /// <summary>Runs a cross-page seal on a PDF of that many pages and gives the pages signed, each signature checked.</summary>
        List<int> PagingSeal(Func<long, string, string, int> seal, int pages = 3) => PagingSeal(seal, pages, out _);

        /// <summary>
        /// Builds a PDF whose pages read "page 1" to "page n" and lets the delegate sign it with an
        /// opened handle. After closing the key, it reads GetPdfInfo and asserts every signature
        /// checks with errCode 0. It returns the page of each signature in ascending order, so a
        /// page signed twice would appear twice.
        /// </summary>
        List<int> PagingSeal(Func<long, string, string, int> seal, int pages, out string outPath)
        {
            outPath = TestFiles.TempPath("paging.pdf");
            IntPtr h = Key.Open();
            try { Assert.Equal(0, seal(h.ToInt64(), TestFiles.PdfBase64(Enumerable.Range(1, pages).Select(p => "page " + p).ToArray()), outPath)); }
            finally { DZQZ.CryptBase.CryptoUtils.Crypt_CloseDevice(h); }
            Assert.Equal(0, util.GetPdfInfo(outPath, "paging.pdf", 1));
            var infos = JObject.Parse(util.GetErrMsg())["signatureInfo"];
            Assert.All(infos, s => Assert.Equal(0, (int)s["signInfo"]["errCode"]));
            return infos.Select(s => (int)s["page"]).OrderBy(p => p).ToList();
        }

        /// <summary>The sizes of the pictures drawn on a page.</summary>
        static List<System.Drawing.Size> PageImages(string pdf, int page)
        {
            // Resolves each entry of the page's XObject resources and keeps the Image subtypes.
            // The sizes are the image's own pixel Width and Height, not its size as drawn.
            var reader = new iTextSharp.text.pdf.PdfReader(pdf);
            var xobjects = reader.GetPageN(page).GetAsDict(iTextSharp.text.pdf.PdfName.Resources).GetAsDict(iTextSharp.text.pdf.PdfName.Xobject);
            var sizes = xobjects.Keys.Select(k => (iTextSharp.text.pdf.PdfDictionary)iTextSharp.text.pdf.PdfReader.GetPdfObject(xobjects.Get(k)))
                .Where(x => iTextSharp.text.pdf.PdfName.Image.Equals(x.GetAsName(iTextSharp.text.pdf.PdfName.Subtype)))
                .Select(x => new System.Drawing.Size(x.GetAsNumber(iTextSharp.text.pdf.PdfName.Width).IntValue, x.GetAsNumber(iTextSharp.text.pdf.PdfName.Height).IntValue)).ToList();
            reader.Close();
            return sizes;
        }

        [Fact]
        public void PagingSeals_SignOneSlicePerStampedPage()
        {
            string seal = Key.Seal();
            // On three pages the plain form with 3 slices and Ex2 mode 0 sign every page. Ex2 mode
            // 1 signs pages 1 and 3, and mode 2 signs only page 2.
            Assert.Equal(new[] { 1, 2, 3 }, PagingSeal((h, pdf, o) => util.SignaturePagingSeal(h, pdf, 1, seal, o, 400, 300, 3)));
            Assert.Equal(new[] { 1, 2, 3 }, PagingSeal((h, pdf, o) => util.SignaturePagingSealEx(h, pdf, 1, seal, o, 400, 300, 2, 1)));
            Assert.Equal(new[] { 1, 2, 3 }, PagingSeal((h, pdf, o) => util.SignaturePagingSealEx2(0, h, pdf, 1, seal, o, 400, 300, 3, 0)));
            Assert.Equal(new[] { 1, 3 }, PagingSeal((h, pdf, o) => util.SignaturePagingSealEx2(1, h, pdf, 1, seal, o, 400, 300, 2, 0)));
            Assert.Equal(new[] { 2 }, PagingSeal((h, pdf, o) => util.SignaturePagingSealEx2(2, h, pdf, 1, seal, o, 400, 300, 1, 0)));

            // overlapping slices reach the last page
            Assert.Equal(Enumerable.Range(1, 6), PagingSeal((h, pdf, o) => util.SignaturePagingSealEx(h, pdf, 1, seal, o, 400, 300, 3, 1), 6));
            Assert.Equal(Enumerable.Range(1, 6), PagingSeal((h, pdf, o) => util.SignaturePagingSealEx2(0, h, pdf, 1, seal, o, 400, 300, 3, 1), 6));
            // every page's slice: the spare pages are not halved as in the odd and even modes
            Assert.Equal(Enumerable.Range(1, 5), PagingSeal((h, pdf, o) => util.SignaturePagingSealEx2(0, h, pdf, 1, seal, o, 400, 300, 3, 0), 5));

            // a 120-pixel picture in 7 slices: the last slice takes the spare column, and every slice keeps the height
            Assert.Equal(Enumerable.Range(1, 7), PagingSeal((h, pdf, o) => util.SignaturePagingSeal(h, pdf, 1, seal, o, 400, 300, 7), 7, out string sliced));
            // Distinct().Single() requires all images on one page to share one size. A 120-pixel
            // width in 7 slices is 17 each with 1 left over, so six slices of 17 and one of 18 add
            // up to 120.
            var slices = Enumerable.Range(1, 7).Select(p => PageImages(sliced, p).Distinct().Single()).ToList();
            Assert.Equal(120, slices.Sum(z => z.Width));
            Assert.All(slices, z => Assert.Equal(120, z.Height));
        }

        [Fact]
        public void PagingSeals_RejectTheirBadArguments_WithCodeAndMessage()
        {
            string pdf = TestFiles.PdfBase64("one");
            // Each bad argument set gives 1, which is also kept in GetErrCode with a non-empty
            // message. The second set asks Ex2 for 0 slices.
            Assert.Equal(1, util.SignaturePagingSealEx(0, pdf, 1, Key.Seal(), TestFiles.TempPath("p.pdf"), 1, 1, 2, 3));
            Assert.Equal(1, util.GetErrCode());
            Assert.False(string.IsNullOrEmpty(util.GetErrMsg()));
            Assert.Equal(1, util.SignaturePagingSealEx2(0, 0, pdf, 1, Key.Seal(), TestFiles.TempPath("p.pdf"), 1, 1, 0, 0));
            Assert.Equal(1, util.GetErrCode());
            Assert.False(string.IsNullOrEmpty(util.GetErrMsg()));
        }

        [Fact]
        public void GetPdfInfo_OnSignedPdf_GivesEachSignaturesPlaceAndCheck()
        {
            string signed = Stamp();
            // The one signature must lie on page 1 with x1 and y1 at the 100,100 that Stamp
            // passed, compared to one decimal place.
            var ex = util.GetPdfInfoEx(Convert.ToBase64String(File.ReadAllBytes(signed)), "s.pdf", 0);
            Assert.Equal(0, ex.Item1);
            JObject sig = (JObject)JObject.Parse(ex.Item2)["signatureInfo"].Single();
            Assert.False(string.IsNullOrEmpty((string)sig["signedName"]));
            Assert.Equal(1, (int)sig["page"]);
            Assert.Equal(100, (float)sig["position"]["x1"], 1);
            Assert.Equal(100, (float)sig["position"]["y1"], 1);
            Assert.Equal(0, (int)sig["signInfo"]["errCode"]);
        }

        [Fact]
        public void DeleteSeal_RemovesNamedFields_And888ForAMissingName()
        {
            string signed = Stamp();
            Assert.Equal(0, util.GetPdfInfo(signed, "s.pdf", 1));
            string name = (string)JObject.Parse(util.GetErrMsg())["signatureInfo"][0]["signedName"];

            string out1 = TestFiles.TempPath("deleted.pdf");
            // The path form (1) removes the named field, so GetPdfInfo then finds no signatures.
            Assert.Equal(0, util.DeleteSeal(signed, 1, name, out1, 0).Item1);
            Assert.Equal(0, util.GetPdfInfo(out1, "d.pdf", 1));
            Assert.Empty(JObject.Parse(util.GetErrMsg())["signatureInfo"]);

            string out2 = TestFiles.TempPath("deleted2.pdf");
            // The Base64 form (0) takes a list of names. Its output verifies like an unsigned PDF,
            // giving 650.
            Assert.Equal(0, util.DeleteSeal(Convert.ToBase64String(File.ReadAllBytes(signed)), 0, new List<string> { name }, out2, 0).Item1);
            Assert.Equal(650, util.VerifyStamp(out2));

            // A name that is not in the PDF gives 888, as Item1 and in GetErrCode, for both the
            // single-name and list overloads.
            var missing = util.DeleteSeal(signed, 1, "NoSuchField", TestFiles.TempPath("d3.pdf"), 0);
            Assert.Equal(888, missing.Item1);
            Assert.Equal(888, util.GetErrCode());
            Assert.Equal(888, util.DeleteSeal(signed, 1, new List<string> { "NoSuchField" }, TestFiles.TempPath("d4.pdf"), 0).Item1);
            Assert.Equal(888, util.GetErrCode());
        }
    }
}
