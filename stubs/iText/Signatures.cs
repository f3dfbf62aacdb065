// Stand-in for iText 7's API (iText.Signatures): only the members DZQZ calls, handing the work on to
// iTextSharp.LGPLv2.Core (PdfStamper.CreateSignature in append mode, PdfSignatureAppearance, AcroFields, PdfPkcs7).
using System;
using System.Collections.Generic;
using System.IO;
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using T = iTextSharp.text.pdf;

namespace iText.Signatures
{
    public interface IExternalSignatureContainer
    {
        /// <summary>Gets the signed byte ranges of the document; returns what goes into /Contents.</summary>
        byte[] Sign(Stream data);
        void ModifySigningDictionary(PdfDictionary signDic);
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode { DESCRIPTION, NAME_AND_DESCRIPTION, GRAPHIC_AND_DESCRIPTION, GRAPHIC }

        internal string Reason = "", Location = "", Contact = "";
        Rectangle pageRect;
        int pageNumber = 1;
        ImageData graphic;
        RenderingMode mode = RenderingMode.DESCRIPTION;

        public PdfSignatureAppearance SetReason(string reason) { Reason = reason; return this; }
        public PdfSignatureAppearance SetLocation(string location) { Location = location; return this; }
        public PdfSignatureAppearance SetContact(string contact) { Contact = contact; return this; }
        public PdfSignatureAppearance SetPageRect(Rectangle rect) { pageRect = rect; return this; }
        public PdfSignatureAppearance SetPageNumber(int page) { pageNumber = page; return this; }
        public PdfSignatureAppearance SetSignatureGraphic(ImageData image) { graphic = image; return this; }
        public PdfSignatureAppearance SetRenderingMode(RenderingMode renderingMode) { mode = renderingMode; return this; }

        /// <summary>Places the signature: an existing field keeps its own rectangle and page, a new one takes the page rect (none: invisible).</summary>
        internal void Place(T.PdfSignatureAppearance sap, string fieldName, bool exists)
        {
            if (exists) sap.SetVisibleSignature(fieldName);
            else sap.SetVisibleSignature(pageRect?.ToRaw() ?? new iTextSharp.text.Rectangle(0, 0), pageNumber, fieldName);
        }

        /// <summary>Draws the visible appearance: GRAPHIC the image alone, fitted to the field and centred; otherwise the reason/location text.</summary>
        internal void Draw(T.PdfSignatureAppearance sap, DateTime date)
        {
            sap.Reason = Reason; sap.Location = Location; sap.Contact = Contact; sap.SignDate = date;
            sap.Acro6Layers = true;
            if (sap.IsInvisible()) return;
            var r = sap.Rect;
            if (mode == RenderingMode.GRAPHIC && graphic != null)
            {
                var img = graphic.Copy();
                img.ScaleToFit(r.Width, r.Height);
                float w = img.ScaledWidth, h = img.ScaledHeight;
                sap.GetLayer(2).AddImage(img, w, 0, 0, h, (r.Width - w) / 2, (r.Height - h) / 2);
                return;
            }
            sap.Layer2Font = new iTextSharp.text.Font(T.BaseFont.CreateFont("STSong-Light", "UniGB-UCS2-H", false));
            var text = "";
            if (!string.IsNullOrEmpty(Reason)) text += "Reason: " + Reason + "\n";
            if (!string.IsNullOrEmpty(Location)) text += "Location: " + Location + "\n";
            sap.Layer2Text = text + "Date: " + date.ToString("yyyy.MM.dd HH:mm:ss zzz");
            bool withGraphic = mode == RenderingMode.GRAPHIC_AND_DESCRIPTION && graphic != null;
            if (withGraphic) sap.SignatureGraphic = graphic.Copy();
            sap.Render = withGraphic ? T.PdfSignatureAppearance.SignatureRender.GraphicAndDescription : T.PdfSignatureAppearance.SignatureRender.Description;
        }
    }

    /// <summary>Signs as an incremental update (append mode keeps earlier signatures valid), with the signature made by an external container.</summary>
    public class PdfSigner
    {
        public const int CERTIFIED_NO_CHANGES_ALLOWED = 1;

        readonly PdfReader reader;
        readonly Stream output;
        readonly bool append;
        readonly PdfSignatureAppearance appearance = new PdfSignatureAppearance();
        int certificationLevel;
        string fieldName;
        List<string> fieldNames;

        public PdfSigner(PdfReader reader, Stream outputStream, StampingProperties properties)
        {
            this.reader = reader; output = outputStream; append = properties.Append;
        }

        public PdfSignatureAppearance GetSignatureAppearance() => appearance;

        /// <summary>Certifies (DocMDP) only a document's first signature, and only when it is the one signature made by the call.</summary>
        public void SetCertificationLevel(int level) { certificationLevel = level; }

        /// <summary>The name set, else the first "SignatureN" not taken by a field of the document.</summary>
        public string GetFieldName()
        {
            if (fieldName != null) return fieldName;
            var taken = reader.Raw.AcroFields.Fields;
            int n = 1;
            while (taken.ContainsKey("Signature" + n)) n++;
            return fieldName = "Signature" + n;
        }

        /// <summary>Not in iText 7 itself: the existing (empty) signature fields that SignExternalContainerEx signs.</summary>
        public void SetFieldNameList(List<string> names) { fieldNames = names; }

        /// <summary>Reserves estimatedSize bytes for /Contents; throws an IOException ("Not enough space") when the container's bytes do not fit.</summary>
        public void SignExternalContainer(IExternalSignatureContainer container, int estimatedSize)
            => SignField(reader.Raw, output, GetFieldName(), container, estimatedSize, certificationLevel);

        /// <summary>Signs every field of SetFieldNameList with the same container and appearance, each in its own incremental revision;
        /// the last revision goes to the output stream. Without a list it is SignExternalContainer.</summary>
        public void SignExternalContainerEx(IExternalSignatureContainer container, int estimatedSize)
        {
            if (fieldNames == null || fieldNames.Count == 0) { SignExternalContainer(container, estimatedSize); return; }
            var r = reader.Raw;
            for (int i = 0; i < fieldNames.Count; i++)
            {
                bool last = i == fieldNames.Count - 1;
                var os = last ? output : new MemoryStream();
                SignField(r, os, fieldNames[i], container, estimatedSize, fieldNames.Count == 1 ? certificationLevel : 0);
                if (!last) r = new T.PdfReader(((MemoryStream)os).ToArray());
            }
        }

        void SignField(T.PdfReader r, Stream os, string name, IExternalSignatureContainer container, int estimatedSize, int certLevel)
        {
            bool exists = r.AcroFields.GetFieldItem(name) != null;
            bool firstSignature = r.AcroFields.GetSignatureNames().Count == 0;
            var sap = T.PdfStamper.CreateSignature(r, os, '\0', null, append).SignatureAppearance;
            appearance.Place(sap, name, exists);
            if (certLevel > 0 && firstSignature) sap.CertificationLevel = certLevel;
            var date = DateTime.Now;
            appearance.Draw(sap, date);

            var dic = new T.PdfSignature(T.PdfName.AdobePpklite, T.PdfName.AdbePkcs7Detached)
            {
                Reason = appearance.Reason, Location = appearance.Location, Contact = appearance.Contact, Date = new T.PdfDate(date)
            };
            container.ModifySigningDictionary(new PdfDictionary(dic));
            sap.CryptoDictionary = dic;
            var exclusions = new System.util.NullValueDictionary<T.PdfName, int>();
            exclusions[T.PdfName.Contents] = estimatedSize * 2 + 2;
            sap.PreClose(exclusions);

            var data = new MemoryStream();
            var range = sap.RangeStream;
            var buf = new byte[8192];
            for (int n; (n = range.Read(buf, 0, buf.Length)) > 0;) data.Write(buf, 0, n); // it gives -1 at the end
            data.Position = 0;
            byte[] signature = container.Sign(data);
            if (signature.Length > estimatedSize)
                throw new IOException("Not enough space: the signature is " + signature.Length + " bytes, " + estimatedSize + " were reserved.");
            var contents = new byte[estimatedSize];
            Array.Copy(signature, contents, signature.Length);
            var update = new T.PdfDictionary();
            update.Put(T.PdfName.Contents, new T.PdfString(contents).SetHexWriting(true));
            sap.Close(update);
            os.Dispose(); // the finished PDF is all written: close the stream, as iText 7 does
        }
    }

    public class SignatureUtil
    {
        readonly PdfDocument doc;
        public SignatureUtil(PdfDocument document) { doc = document; }

        /// <summary>The names of the signed signature fields.</summary>
        public IList<string> GetSignatureNames() => doc.Fields.GetSignatureNames();

        public PdfDictionary GetSignatureDictionary(string name)
        {
            var d = doc.Fields.GetSignatureDictionary(name);
            return d == null ? null : new PdfDictionary(d);
        }

        public PdfSignature GetSignature(string name)
        {
            var d = GetSignatureDictionary(name);
            return d == null ? null : new PdfSignature(d);
        }

        /// <summary>Parses /Contents as PKCS#7 over the signed ranges; throws when it is no PKCS#7 (an SM2 seal structure, for one).</summary>
        public PdfPKCS7 ReadSignatureData(string name) => new PdfPKCS7(doc.Fields.VerifySignature(name));
    }

    public class PdfSignature
    {
        readonly PdfDictionary dic;
        internal PdfSignature(PdfDictionary dic) { this.dic = dic; }
        public PdfArray GetByteRange() => dic.Get(new PdfName("ByteRange")) as PdfArray;
    }

    public class PdfPKCS7
    {
        readonly T.PdfPkcs7 raw;
        internal PdfPKCS7(T.PdfPkcs7 raw) { this.raw = raw; }
        /// <summary>Like "SHA1withRSA".</summary>
        public string GetDigestAlgorithm() => raw.GetDigestAlgorithm();
        /// <summary>Like "RSA": the part of the digest algorithm after "with".</summary>
        public string GetEncryptionAlgorithm()
        {
            var a = raw.GetDigestAlgorithm();
            int i = a.IndexOf("with", StringComparison.Ordinal);
            return i < 0 ? a : a.Substring(i + 4);
        }
    }
}
