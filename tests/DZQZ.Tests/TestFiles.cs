using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace DZQZ.Tests
{
    /// <summary>Files the tests are run on, made fresh for each test.</summary>
    static class TestFiles
    {
        /// <summary>
        /// A program's base folder ends with a separator, and the verifier appends DZQZCert\ to it;
        /// the test domain that xunit makes under Mono has none, so the tests, as the calling
        /// program, give it one.
        /// </summary>
        static TestFiles()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            if (!dir.EndsWith("/"))
            {
                var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
                setup.ApplicationBase = dir + "/";
            }
        }

        /// <summary>A PDF with one page per text.</summary>
        public static byte[] Pdf(params string[] pageTexts)
        {
            using (var ms = new MemoryStream())
            {
                var doc = new Document(PageSize.A4);
                PdfWriter.GetInstance(doc, ms);
                doc.Open();
                for (int i = 0; i < pageTexts.Length; i++)
                {
                    if (i > 0) doc.NewPage();
                    doc.Add(new Paragraph(pageTexts[i]));
                }
                doc.Close();
                return ms.ToArray();
            }
        }

        public static string PdfBase64(params string[] pageTexts) => Convert.ToBase64String(Pdf(pageTexts));

        /// <summary>A red disc on a white background, as a PNG.</summary>
        public static byte[] RedSealPng(int size = 80)
        {
            using (var bmp = new Bitmap(size, size))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(System.Drawing.Color.White);
                g.FillEllipse(Brushes.Red, 5, 5, size - 10, size - 10);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        public static string TempPath(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "dzqz-tests");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + "-" + name);
        }
    }
}
