// Stand-in for iText 7's API (iText.Kernel.Pdf.Canvas[.Parser[.Listener]], iText.Layout): only the members DZQZ calls,
// handing the work on to iTextSharp.LGPLv2.Core (drawing) and PdfPig (letters with their positions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace iText.Kernel.Pdf.Canvas
{
    public class PdfCanvas
    {
        readonly PdfPage page;
        public PdfCanvas(PdfPage page)
        {
            if (page.Doc.Stamper == null) throw new InvalidOperationException("The document is read-only: open it with a PdfWriter.");
            this.page = page;
        }

        /// <summary>Draws the image over the page content with its lower-left corner at (x, y), <paramref name="width"/> wide, its aspect ratio kept.</summary>
        public void AddImage(ImageData image, float x, float y, float width, bool asInline, bool extra)
        {
            var img = image.Copy();
            float height = width * image.GetHeight() / image.GetWidth();
            page.Doc.Stamper.GetOverContent(page.Number).AddImage(img, width, 0, 0, height, x, y, asInline);
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser
{
    public class PdfDocumentContentParser
    {
        readonly PdfDocument doc;
        public PdfDocumentContentParser(PdfDocument doc) { this.doc = doc; }

        public RegexBasedLocationExtractionStrategy ProcessContent(int pageNumber, RegexBasedLocationExtractionStrategy strategy)
        {
            strategy.Process(doc.Pig.GetPage(pageNumber).Letters);
            return strategy;
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    public interface IPdfTextLocation
    {
        Rectangle GetRectangle();
    }

    class TextLocation : IPdfTextLocation
    {
        readonly Rectangle rect;
        public TextLocation(Rectangle rect) { this.rect = rect; }
        public Rectangle GetRectangle() => rect;
    }

    /// <summary>Finds the regex in a page's text (its letters in content order) and gives each match's bounding box.</summary>
    public class RegexBasedLocationExtractionStrategy
    {
        readonly Regex regex;
        readonly List<IPdfTextLocation> found = new List<IPdfTextLocation>();
        public RegexBasedLocationExtractionStrategy(string regex) { this.regex = new Regex(regex); }

        /// <summary>The matches on the page processed last.</summary>
        public ICollection<IPdfTextLocation> GetResultantLocations() => found.ToList();

        internal void Process(IReadOnlyList<UglyToad.PdfPig.Content.Letter> letters)
        {
            found.Clear();
            var text = new StringBuilder();
            var owner = new List<int>();
            for (int i = 0; i < letters.Count; i++)
                foreach (char c in letters[i].Value) { text.Append(c); owner.Add(i); }
            foreach (Match m in regex.Matches(text.ToString()))
            {
                if (m.Length == 0) continue;
                var ls = Enumerable.Range(owner[m.Index], owner[m.Index + m.Length - 1] - owner[m.Index] + 1).Select(i => letters[i].BoundingBox).ToList();
                double l = ls.Min(r => r.Left), b = ls.Min(r => r.Bottom), rt = ls.Max(r => r.Right), t = ls.Max(r => r.Top);
                found.Add(new TextLocation(new Rectangle((float)l, (float)b, (float)(rt - l), (float)(t - b))));
            }
        }
    }
}

namespace iText.Layout
{
    public class Document
    {
        readonly PdfDocument doc;
        public Document(PdfDocument doc) { this.doc = doc; }
        public void Close() => doc.Close();
    }
}
