/*
 * Runs the DZQZPdfUtil operations that need no key: page counting, keyword search, PDF info, seal
 * picture processing and PDF decoding. Each test calls one method on the util and then reads that
 * call's result back through GetErrCode, GetErrMsg or GetOutFile, so those getters are read
 * straight after the call they report on. All input PDFs come from TestFiles, which writes one A4
 * page per text. Failures are forced with a few raw bytes that are not a PDF.
 */
using System;
using System.Drawing;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DZQZ.Tests
{
    /// <summary>The operations that need no key and no seal, through DZQZPdfUtil as a COM caller calls them.</summary>
    public class PdfDocumentTests
    {
        /// <summary>
        /// xunit makes a new instance of the class for each test, so each test gets its own util
        /// and no stored result carries over from another test.
        /// </summary>
        readonly DZQZPdfUtil util = new DZQZPdfUtil();

        [Fact]
        public void GetPdfPageNumber_CountsPages_AndRejectsBytesThatAreNoPdf()
        {
            // Two texts give a two-page PDF. Six arbitrary bytes are not a PDF and give -1, and
            // the same -1 is then kept for GetErrCode.
            Assert.Equal(2, util.GetPdfPageNumber(TestFiles.PdfBase64("Hello seal", "Hello seal")));
            Assert.Equal(-1, util.GetPdfPageNumber(Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6 })));
            Assert.Equal(-1, util.GetErrCode());
        }

        [Fact]
        public void GetKeyWordPoins_GivesOneEntryPerPage_AndMinus9WhenAbsent()
        {
            string pdf = TestFiles.PdfBase64("Contract seal here", "Second seal page");
            // On success the matches go to GetErrMsg as entries split by '!' with fields split by
            // ','. Fields 2 and 3 are the page and the match number on that page, and fields 0 and
            // 1 are coordinates that must be positive. "seal" is once on each page here, so the
            // entries end in 1,1 and 2,1.
            Assert.Equal(0, util.GetKeyWordPoins(pdf, "seal"));
            string[] entries = util.GetErrMsg().Split('!');
            Assert.Equal(2, entries.Length);
            string[] first = entries[0].Split(',');
            string[] second = entries[1].Split(',');
            Assert.Equal(new[] { "1", "1" }, new[] { first[2], first[3] });
            Assert.Equal(new[] { "2", "1" }, new[] { second[2], second[3] });
            Assert.True(float.Parse(first[0]) > 0 && float.Parse(first[1]) > 0);

            Assert.Equal(-9, util.GetKeyWordPoins(pdf, "absentword"));
        }

        [Fact]
        public void GetKeyWordPoins_NumbersTheMatchesOnEachPage()
        {
            string pdf = TestFiles.PdfBase64("seal one seal two seal three", "seal again");
            Assert.Equal(0, util.GetKeyWordPoins(pdf, "seal"));
            // Each entry is cut down to "page:match". Three hits on page 1 number 1 to 3, and the
            // count starts again at 1 on page 2.
            string[] n = Array.ConvertAll(util.GetErrMsg().Split('!'), e => e.Split(',')[2] + ":" + e.Split(',')[3]);
            Assert.Equal(new[] { "1:1", "1:2", "1:3", "2:1" }, n);
        }

        [Fact]
        public void GetPdfInfo_OnPdfWithoutSignatures_GivesPagesAndNoSignatures()
        {
            byte[] pdf = TestFiles.Pdf("page one", "page two");
            // The Ex form takes Base64 and returns the code and the JSON as a tuple instead of
            // storing them. totalSize is the page count, and signatureInfo is empty for an
            // unsigned PDF. These tests pass 0 with Base64 input and 1 with a file path.
            var ex = util.GetPdfInfoEx(Convert.ToBase64String(pdf), "a.pdf", 0);
            Assert.Equal(0, ex.Item1);
            JObject info = JObject.Parse(ex.Item2);
            Assert.Equal(2, (int)info["totalSize"]);
            Assert.Empty((JArray)info["signatureInfo"]);

            string path = TestFiles.TempPath("info.pdf");
            File.WriteAllBytes(path, pdf);
            Assert.Equal(0, util.GetPdfInfo(path, "info.pdf", 1));
            Assert.Equal(2, (int)JObject.Parse(util.GetErrMsg())["totalSize"]);
        }

        [Fact]
        public void GetPdfInfo_Failure_ReportsTheFailureText()
        {
            // A missing file and four non-PDF bytes both give -1 with a non-empty text. The text
            // is in GetErrMsg for the path form and in Item2 for the Base64 form.
            Assert.Equal(-1, util.GetPdfInfo(TestFiles.TempPath("missing.pdf"), "missing.pdf", 1));
            Assert.Equal(-1, util.GetErrCode());
            Assert.False(string.IsNullOrEmpty(util.GetErrMsg()));
            var ex = util.GetPdfInfoEx(Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }), "x.pdf", 0);
            Assert.Equal(-1, ex.Item1);
            Assert.False(string.IsNullOrEmpty(ex.Item2));
        }

        [Fact]
        public void GetSealImg_WithPicture_MakesWhiteTransparentAndKeepsRed()
        {
            // The result comes back as Base64 in GetOutFile. RedSealPng is 80 by 80 with the disc
            // from 5 to 75, so pixel (1,1) lies in the white corner and must now have alpha 0.
            // Pixel (40,40) is the disc centre and must stay opaque pure red.
            Assert.Equal(0, util.GetSealImg(Convert.ToBase64String(TestFiles.RedSealPng()), 1));
            using (var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(util.GetOutFile()))))
            {
                Assert.Equal(0, bmp.GetPixel(1, 1).A);
                Color center = bmp.GetPixel(40, 40);
                Assert.Equal(255, center.A);
                Assert.Equal(255, center.R);
                Assert.Equal(0, center.G);
            }
        }

        [Fact]
        public void PdfToImage_DecodesBase64_AndRejectsBadBase64()
        {
            Assert.Equal(0, util.PdfToImage(TestFiles.PdfBase64("x")));
            Assert.Equal(-1, util.PdfToImage("not base64!"));
        }
    }
}
