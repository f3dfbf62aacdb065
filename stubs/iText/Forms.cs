// Stand-in for iText 7's API (iText.Forms, iText.Forms.Fields, iText.Kernel.Pdf.Annot): only the members DZQZ calls,
// handing the work on to iTextSharp.LGPLv2.Core's AcroFields and PdfStamper.
using System;
using System.Collections.Generic;
using System.Reflection;
using iText.Forms.Fields;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;

namespace iText.Forms
{
    public class PdfAcroForm
    {
        readonly PdfDocument doc;
        PdfAcroForm(PdfDocument doc) { this.doc = doc; }

        /// <summary>Always returns a form object: one without fields finds nothing and removes nothing.</summary>
        public static PdfAcroForm GetAcroForm(PdfDocument doc, bool createIfMissing) => new PdfAcroForm(doc);

        /// <summary>Adds an empty signature field (the field's name and rectangle) to the page; needs a document opened with a writer.</summary>
        public void AddField(PdfFormField field, PdfPage page)
        {
            if (doc.Stamper == null) throw new InvalidOperationException("The document is read-only: open it with a PdfWriter.");
            var r = field.Rect;
            doc.Stamper.AddSignature(field.Name, page.Number, r.GetX(), r.GetY(), r.GetX() + r.GetWidth(), r.GetY() + r.GetHeight());
        }

        public PdfFormField GetField(string name)
        {
            var item = doc.Fields.GetFieldItem(name);
            return item == null ? null : new PdfFormField(doc, name, item);
        }

        public bool RemoveField(string name)
        {
            if (doc.Stamper == null) throw new InvalidOperationException("The document is read-only: open it with a PdfWriter.");
            if (!doc.Fields.RemoveField(name)) return false;
            // The form's /Fields may sit directly in the catalog, which an append-mode stamper only rewrites when marked used
            // (its MarkUsed is internal).
            typeof(iTextSharp.text.pdf.PdfStamperImp).GetMethod("MarkUsed", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(iTextSharp.text.pdf.PdfObject) }, null)
                .Invoke(doc.Stamper.Writer, new object[] { doc.Reader.Raw.Catalog });
            return true;
        }
    }
}

namespace iText.Forms.Fields
{
    public class PdfFormField
    {
        internal string Name;
        internal Rectangle Rect;
        readonly PdfDocument doc;
        readonly iTextSharp.text.pdf.AcroFields.Item item;
        internal PdfFormField(PdfDocument doc, string name, iTextSharp.text.pdf.AcroFields.Item item) { this.doc = doc; Name = name; this.item = item; }

        public static PdfSignatureFormField CreateSignature(PdfDocument doc, Rectangle rect) => new PdfSignatureFormField(doc, rect);

        public PdfFormField SetFieldName(string name) { Name = name; return this; }

        /// <summary>The field's dictionary merged with its first widget's (so /Rect is there).</summary>
        public PdfDictionary GetPdfObject() => (PdfDictionary)PdfObject.Wrap(item.GetMerged(0));

        public IList<PdfWidgetAnnotation> GetWidgets()
        {
            var list = new List<PdfWidgetAnnotation>();
            for (int i = 0; i < item.Size; i++) list.Add(new PdfWidgetAnnotation(item.GetPage(i) > 0 ? doc.GetPage(item.GetPage(i)) : null));
            return list;
        }
    }

    public class PdfSignatureFormField : PdfFormField
    {
        internal PdfSignatureFormField(PdfDocument doc, Rectangle rect) : base(doc, null, null) { Rect = rect; }
    }
}

namespace iText.Kernel.Pdf.Annot
{
    public class PdfWidgetAnnotation
    {
        readonly PdfPage page;
        internal PdfWidgetAnnotation(PdfPage page) { this.page = page; }
        public PdfPage GetPage() => page;
    }
}
