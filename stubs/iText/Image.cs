// Stand-in for iText 7's API (iText.IO.Image): only the members DZQZ calls,
// handing the decoding (PNG, JPEG, BMP) on to iTextSharp.LGPLv2.Core's managed decoders.
namespace iText.IO.Image
{
    public class ImageData
    {
        readonly iTextSharp.text.Image raw;
        int? colorTransform;
        internal ImageData(iTextSharp.text.Image raw) { this.raw = raw; }
        /// <summary>A fresh copy to scale and place (so this one stays as decoded).</summary>
        internal iTextSharp.text.Image Copy()
        {
            var img = iTextSharp.text.Image.GetInstance(raw);
            if (raw is iTextSharp.text.Jpeg && (colorTransform == 0 || colorTransform == 1))
            {
                var parms = new iTextSharp.text.pdf.PdfDictionary();
                parms.Put(new iTextSharp.text.pdf.PdfName("ColorTransform"), new iTextSharp.text.pdf.PdfNumber(colorTransform.Value));
                img.Additional = new iTextSharp.text.pdf.PdfDictionary();
                img.Additional.Put(iTextSharp.text.pdf.PdfName.Decodeparms, parms);
            }
            return img;
        }
        /// <summary>Width in pixels.</summary>
        public float GetWidth() => raw.Width;
        /// <summary>Height in pixels.</summary>
        public float GetHeight() => raw.Height;
        public int GetDpiX() => raw.DpiX;
        public int GetDpiY() => raw.DpiY;
        /// <summary>For a JPEG, 0 or 1 is written as the DCTDecode /ColorTransform of the placed image; other values and other formats leave the image as decoded.</summary>
        public void SetColorTransform(int value) { colorTransform = value; }
    }

    public static class ImageDataFactory
    {
        public static ImageData Create(byte[] bytes) => new ImageData(iTextSharp.text.Image.GetInstance(bytes));
    }
}
