// Stand-in for iText 7's API (iText.Kernel.*, iText.IO.Source): only the members DZQZ calls,
// handing the work on to iTextSharp.LGPLv2.Core (reading, stamping) and PdfPig (text positions).
using System;
using System.IO;
using System.Linq;
using T = iTextSharp.text.pdf;

namespace iText.Kernel.Geom
{
    public class Rectangle
    {
        readonly float x, y, w, h;
        public Rectangle(float x, float y, float width, float height) { this.x = x; this.y = y; w = width; h = height; }
        public float GetX() => x;
        public float GetY() => y;
        public float GetWidth() => w;
        public float GetHeight() => h;
        internal iTextSharp.text.Rectangle ToRaw() => new iTextSharp.text.Rectangle(x, y, x + w, y + h);
    }
}

namespace iText.Kernel.Pdf
{
    using iText.Kernel.Geom;

    public class PdfObject
    {
        internal readonly T.PdfObject Raw;
        internal PdfObject(T.PdfObject raw) { Raw = raw; }
        internal static PdfObject Wrap(T.PdfObject o)
        {
            o = T.PdfReader.GetPdfObject(o);
            switch (o)
            {
                case null: return null;
                case T.PdfDictionary d: return new PdfDictionary(d);
                case T.PdfArray a: return new PdfArray(a);
                case T.PdfString s: return new PdfString(s);
                case T.PdfNumber n: return new PdfNumber(n);
                case T.PdfName n: return new PdfName(n);
                default: return new PdfObject(o);
            }
        }
    }

    public class PdfName : PdfObject
    {
        public static readonly PdfName Filter = new PdfName("Filter"), SubFilter = new PdfName("SubFilter"),
            Adobe_PPKLite = new PdfName("Adobe.PPKLite"), Adbe_pkcs7_detached = new PdfName("adbe.pkcs7.detached"),
            Rect = new PdfName("Rect"), Contents = new PdfName("Contents");
        public PdfName(string name) : base(new T.PdfName(name)) { }
        internal PdfName(T.PdfName raw) : base(raw) { }
        internal T.PdfName N => (T.PdfName)Raw;
    }

    public class PdfDictionary : PdfObject
    {
        internal PdfDictionary(T.PdfDictionary raw) : base(raw) { }
        internal T.PdfDictionary D => (T.PdfDictionary)Raw;
        public void Put(PdfName key, PdfObject value) => D.Put(key.N, value.Raw);
        public PdfObject Get(PdfName key) => Wrap(D.Get(key.N));
        public PdfString GetAsString(PdfName key) => Get(key) as PdfString;
    }

    public class PdfArray : PdfObject
    {
        internal PdfArray(T.PdfArray raw) : base(raw) { }
        T.PdfArray A => (T.PdfArray)Raw;
        public PdfNumber GetAsNumber(int i) => Wrap(A[i]) as PdfNumber;
        public long[] ToLongArray() => Enumerable.Range(0, A.Size).Select(i => (long)((T.PdfNumber)T.PdfReader.GetPdfObject(A[i])).DoubleValue).ToArray();
    }

    public class PdfNumber : PdfObject
    {
        internal PdfNumber(T.PdfNumber raw) : base(raw) { }
        public float FloatValue() => ((T.PdfNumber)Raw).FloatValue;
    }

    public class PdfString : PdfObject
    {
        internal PdfString(T.PdfString raw) : base(raw) { }
        /// <summary>The decoded bytes (a hex string's padding included).</summary>
        public byte[] GetValueBytes() => ((T.PdfString)Raw).GetOriginalBytes();
    }

    public class PdfReader
    {
        internal readonly byte[] Bytes;
        internal readonly T.PdfReader Raw;
        public PdfReader(string path) : this(File.ReadAllBytes(path)) { }
        public PdfReader(Stream s) : this(ReadAll(s)) { }
        PdfReader(byte[] b) { Bytes = b; Raw = new T.PdfReader(b); }
        internal static byte[] ReadAll(Stream s) { var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }
        public long GetFileLength() => Bytes.Length;
        public iText.IO.Source.RandomAccessFileOrArray GetSafeFile() => new iText.IO.Source.RandomAccessFileOrArray(Bytes);
        public void Close() => Raw.Close();
    }

    public class PdfWriter
    {
        internal readonly string Path;
        public PdfWriter(string path) { Path = path; }
    }

    public class StampingProperties
    {
        internal bool Append;
        public StampingProperties UseAppendMode() { Append = true; return this; }
    }

    /// <summary>Read-only over a PdfReader, or (with a writer) a PdfStamper whose changes are written on Close.</summary>
    public class PdfDocument
    {
        internal readonly PdfReader Reader;
        internal readonly T.PdfStamper Stamper;
        readonly Stream output;
        UglyToad.PdfPig.PdfDocument pig;
        bool closed;

        public PdfDocument(PdfReader reader) { Reader = reader; }
        public PdfDocument(PdfReader reader, PdfWriter writer, StampingProperties props)
        {
            Reader = reader;
            output = new FileStream(writer.Path, FileMode.Create, FileAccess.Write);
            Stamper = new T.PdfStamper(reader.Raw, output, '\0', props.Append);
        }
        internal UglyToad.PdfPig.PdfDocument Pig => pig ?? (pig = UglyToad.PdfPig.PdfDocument.Open(Reader.Bytes));
        internal T.AcroFields Fields => Stamper != null ? Stamper.AcroFields : Reader.Raw.AcroFields;
        public int GetNumberOfPages() => Reader.Raw.NumberOfPages;
        public PdfPage GetPage(int n)
        {
            if (n < 1 || n > GetNumberOfPages()) throw new ArgumentOutOfRangeException(nameof(n), "No page " + n);
            return new PdfPage(this, n);
        }
        public int GetPageNumber(PdfPage page) => page.Number;
        public void Close()
        {
            if (closed) return;
            closed = true;
            // Unlike iText 7, whose PdfDocument.Close also closes its PdfReader by default, this
            // stub leaves Reader open.
            try { Stamper?.Close(); } finally { output?.Dispose(); pig?.Dispose(); }
        }
    }

    public class PdfPage
    {
        internal readonly PdfDocument Doc;
        internal readonly int Number;
        internal PdfPage(PdfDocument doc, int number) { Doc = doc; Number = number; }
        public Rectangle GetPageSize()
        {
            var r = Doc.Reader.Raw.GetPageSize(Number);
            return new Rectangle(r.Left, r.Bottom, r.Width, r.Height);
        }
    }
}

namespace iText.IO.Source
{
    public interface IRandomAccessSource { byte[] ToArray(); }

    class ArraySource : IRandomAccessSource
    {
        readonly byte[] b;
        public ArraySource(byte[] b) { this.b = b; }
        public byte[] ToArray() => b;
    }

    public class RandomAccessFileOrArray
    {
        readonly byte[] b;
        internal RandomAccessFileOrArray(byte[] b) { this.b = b; }
        public IRandomAccessSource CreateSourceView() => new ArraySource(b);
    }

    public class RandomAccessSourceFactory
    {
        /// <summary>The given (offset, length) pairs of the source, one after the other.</summary>
        public IRandomAccessSource CreateRanged(IRandomAccessSource source, long[] ranges)
        {
            var src = source.ToArray();
            var m = new MemoryStream();
            // Unlike iText 7, which takes long offsets and gives a lazy view of the source, this
            // stub copies each range into memory. An offset or length above int.MaxValue throws an
            // OverflowException here. A trailing unpaired value in ranges is ignored.
            for (int i = 0; i + 1 < ranges.Length; i += 2) m.Write(src, checked((int)ranges[i]), checked((int)ranges[i + 1]));
            return new ArraySource(m.ToArray());
        }
    }

    public class RASInputStream : MemoryStream
    {
        public RASInputStream(IRandomAccessSource source) : base(source.ToArray(), false) { }
    }
}
