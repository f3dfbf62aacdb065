/*
 * Places seal images and signature fields on PDF pages with iText 7, signs them through an
 * external signature container, and reads back, verifies or removes those signatures. The signing
 * methods take coordinates, page numbers, the provider type and seal lists from static SaveValue
 * fields and set the key type on DZQZIExternalSignatureContainer. Each then either signs one
 * rectangle directly, or first writes empty signature fields into a temporary file and signs that
 * file's listed fields in a second pass. The verifying methods walk the document's signature
 * names, cut out each signed byte range and /Contents value, trim the zero padding (except in
 * verifyPdf(byte[])) and pass both to signUtil. The static size and isAddSize carry a larger
 * reserved signature size from a signing call that ran out of space to the next call of the
 * byte-array sign overload.
 */
using iText.Forms;
using iText.Forms.Fields;
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Layout;
using iText.Signatures;
using Newtonsoft.Json;
using static DZQZ.SignBase.signUtil;
using RenderingMode = iText.Signatures.PdfSignatureAppearance.RenderingMode;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using iText.IO.Source;
using DZQZ.CryptBase;
namespace DZQZ.SignBase
{
    /// <summary>
    /// Groups the signing, verifying, field-deletion and text-search helpers. Instances hold no
    /// state of their own. Everything shared between calls lives in the two static fields below and
    /// in statics of SaveValue, DZQZIExternalSignatureContainer and DZQZPdfUtil, so calls on
    /// different instances still affect one another.
    /// </summary>
    class iText7SignUtil
    {
        /// <summary>
        /// Reserved /Contents size, in bytes, for the next call of sign(byte[], ...) when isAddSize
        /// is true. Each "enough space" handler sets it to DZQZIExternalSignatureContainer.dzqzLen,
        /// and each signing method resets it to 0 on its success path.
        /// </summary>
        public static int size = 0;
        /// <summary>
        /// True from a signing call that failed for lack of reserved space until the next
        /// successful signing call. Only sign(byte[], ...) reads it, so a retry through any other
        /// overload starts again from that overload's fixed estimate.
        /// </summary>
        public static bool isAddSize = false;
        /// <summary>
        /// Signs the PDF at inFilePath into outFilePath with one image box at SaveValue.x/y on page
        /// SaveValue.pageNum. On success it returns true with "签章成功" in resMsg. Every failure
        /// returns false with the exception text in resMsg. An IOException whose message contains
        /// "enough space" also records the needed size in the static fields.
        /// </summary>
        public bool sign(string inFilePath, string outFilePath, byte[] imgFileData, out string resMsg)
        {
            resMsg = null;
            Boolean res = false;
            // Bytes reserved inside /Contents for the signature container. This overload always
            // starts from 60000 and never reads the static size, so a retry after an "enough
            // space" failure reserves the same amount again.
            int estimatedSize = 60000;
            IExternalSignatureContainer external = new DZQZIExternalSignatureContainer();
            DZQZPdfUtil.log.Info("开始用iText签章...");
            // Provider type 1 maps to key type 1, and every other value, including 0, maps to key
            // type 2. userKeyType is a static on the container class, not a property of the
            // instance created above, so the setting applies to every container instance.
            if (SaveValue.dwProvType == 1)
            {
                DZQZIExternalSignatureContainer.userKeyType = 1;
            }
            else
            {
                DZQZIExternalSignatureContainer.userKeyType = 2;
            }

            DZQZPdfUtil.log.Debug("imgFileDataLen:" + imgFileData.Length.ToString());
            try
            {
                PdfReader pdfReader = new PdfReader(inFilePath);
                DZQZPdfUtil.log.Info("已构建pdfReader");
                DZQZPdfUtil.log.Info("outFilePath:" + outFilePath);
                // The old output is removed first because the FileStream below opens with
                // FileMode.OpenOrCreate. That mode does not truncate, so a shorter signed file
                // would otherwise be followed by stale bytes from the previous file.
                if (File.Exists(outFilePath))
                {
                    File.Delete(outFilePath);
                }
                // Append mode keeps the original bytes and any earlier signatures as they are and
                // adds the new signature as an incremental update. PdfSigner writes the whole
                // result into this stream when the signing call finishes.
                PdfSigner pdfSigner = new PdfSigner(pdfReader, new System.IO.FileStream(outFilePath, FileMode.OpenOrCreate,FileAccess.Write,FileShare.Write), new StampingProperties().UseAppendMode());
                DZQZPdfUtil.log.Info("已构建pdfSigner");
                PdfSignatureAppearance appearance = pdfSigner.GetSignatureAppearance();
                // With GRAPHIC rendering, the location, reason and contact strings go only into
                // the signature dictionary. They are not drawn in the visible box.
                appearance.SetLocation("税务局").SetReason("监制章").SetContact("国家税务总局");

                ImageData imageData = ImageDataFactory.Create(imgFileData);
                float x = SaveValue.x;
                float y = SaveValue.y;
                float imgHeight = imageData.GetHeight();
                float imgWidth = imageData.GetWidth();
                float dx = imageData.GetDpiX();
                float dy = imageData.GetDpiY();
                imgHeight = imageData.GetHeight();
                imgWidth = imageData.GetWidth();
                // The box size depends only on the image's reported height. A height under 60
                // gives a 60 x 30 point box; anything else gives a near-square box of about 113.38
                // points, which is 40 mm at 72 points per inch. Example: a 200 x 50 image gets the
                // 60 x 30 box, and a 50 x 300 image gets the large one.
                if (imgHeight < 60)
                {
                    imgHeight = 30;
                    imgWidth = 60;
                }
                else
                {
                    imgHeight = 113.384f;//直径40
                    imgWidth = 113.38f;
                }
                imageData.SetColorTransform(0xFF0000);
                // (x, y) is the lower-left corner in PDF user space, so y counts upward from the
                // bottom of the page. The box then extends right and up by the width and height
                // chosen above.
                Rectangle rect = new Rectangle(x, y, imgWidth, imgHeight);
                appearance.SetPageRect(rect).SetPageNumber(SaveValue.pageNum).SetSignatureGraphic(imageData).SetRenderingMode(RenderingMode.GRAPHIC);
                // This is a certification signature with DocMDP set to no changes. Under the PDF
                // standard, any later incremental update to this file, including another
                // signature, invalidates that certification.
                pdfSigner.SetCertificationLevel(PdfSigner.CERTIFIED_NO_CHANGES_ALLOWED);
                // PdfSigner reserves estimatedSize bytes for /Contents, asks the external
                // container for the signature over the byte ranges, and writes the file. If the
                // returned container is larger than the reservation, iText throws the "Not enough
                // space" IOException handled below.
                pdfSigner.SignExternalContainer(external, estimatedSize);
                GC.Collect();
                res = true;
                 DZQZPdfUtil.log.Error("iText7签章成功");
                isAddSize = false;
                size = 0;
            }
            catch (IOException ex)
            {
                // This branch recognises the overflow only by its message text. The new size works
                // out to dzqzLen itself: 60000 + (dzqzLen - 60000) = dzqzLen, so with dzqzLen
                // 72000 the stored size becomes 72000. It is stored in the statics so that a later
                // sign(byte[], ...) call reserves enough.
                if (ex.Message.Contains("enough space"))
                {
                    estimatedSize = estimatedSize + (DZQZIExternalSignatureContainer.dzqzLen - estimatedSize);
                    size = estimatedSize;
                    isAddSize = true;
                    DZQZPdfUtil.log.Error(ex.Message);
                    resMsg = ex.Message;
                    return false;
                }
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (MyException ex)
            {
                // MyException and every other exception end the same way: false is returned, and
                // resMsg holds the message prefixed with "Exception:  ".
                resMsg = "Exception:  " + ex.Message;
                res = true;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (System.Exception ex)
            {
                resMsg = "Exception:  " + ex.Message;
                res = true;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            resMsg = "签章成功";
            return res;
        }
        /// <summary>
        /// Signs several boxes in one call. The positions come from the JSON in SaveValue.qzList,
        /// and each becomes an empty signature field in a temporary copy of the file. A second pass
        /// then signs all of those fields with the same image. type 3 changes only the field-name
        /// prefix, from "Signature" to "dySignature".
        /// </summary>
        public bool signEx(string inFilePath, string outFilePath, byte[] imgFileData, out string resMsg, int type)
        {
            resMsg = null;
            Boolean res = false;
            // Fixed reservation of 61024 bytes for this two-pass path. Like sign(string, ...), it
            // ignores the static size.
            int estimatedSize = 61024;
            IExternalSignatureContainer external = new DZQZIExternalSignatureContainer();
            DZQZPdfUtil.log.Info("开始用iText签章...");
            // outFilePath is deleted before anything else, so a call that fails later leaves no
            // output file, not even the previous one.
            if (File.Exists(outFilePath))
            {
                DZQZPdfUtil.log.Info("PDF文件存在...");
                File.Delete(outFilePath);
            }
            if (SaveValue.dwProvType == 1)
            {
                DZQZPdfUtil.log.Info("SaveValue.dwProvType == 1");
                DZQZIExternalSignatureContainer.userKeyType = 1;
            }
            else
            {
                DZQZPdfUtil.log.Info("SaveValue.dwProvType == 2");
                DZQZIExternalSignatureContainer.userKeyType = 2;
            }

            DZQZPdfUtil.log.Debug("imgFileDataLen:" + imgFileData.Length.ToString());
            try
            {
                PdfReader pdfReader = new PdfReader(inFilePath);

                // The fields are first written to TMP\DZQZ\tmp.pdf. Every two-pass method here
                // uses that same file name, so these calls must run one at a time. If TMP is
                // unset, the null concatenates as an empty string and the folder becomes \DZQZ at
                // the root of the current drive.
                string tmpOutPath= System.Environment.GetEnvironmentVariable("TMP") + "\\DZQZ";
                if (!Directory.Exists(tmpOutPath))
                {
                    Directory.CreateDirectory(tmpOutPath);
                }
                string tmpOutFile = tmpOutPath + "\\tmp.pdf";
                // The first pass also opens the source in append mode, so the added fields form an
                // incremental update on top of the original bytes. The only output of this pass is
                // the temporary file.
                PdfDocument pdfDoc = new PdfDocument(pdfReader, new PdfWriter(tmpOutFile), new StampingProperties().UseAppendMode());
                // SaveValue.qzList must be JSON for QzListClassEx. Its PostionList entries carry X
                // and Y as numeric strings and PageNum as an integer string. A missing list or a
                // malformed entry raises an exception, which the catch blocks below turn into
                // false.
                QzListClassEx qzList = JsonConvert.DeserializeObject<QzListClassEx>(SaveValue.qzList);
                ImageData imageData = ImageDataFactory.Create(imgFileData);
                float imgHeight = imageData.GetHeight();
                float imgWidth = imageData.GetWidth();
                // The same size rule as in sign(string, ...) applies. It is computed once, so
                // every box in this call has the same size.
                if (imgHeight < 60)
                {
                    imgHeight = 30;
                    imgWidth = 60;
                }
                else
                {
                    imgHeight = 113.384f;//直径40
                    imgWidth = 113.38f;
                }
                List<string> fnameList = new List<string>();
                PdfAcroForm form = PdfAcroForm.GetAcroForm(pdfDoc, true);
                // One timestamp, taken once, is shared by every field of this call, so the names
                // differ only by index. The "h" pattern is a 12-hour hour with no AM/PM marker, so
                // two calls on the same day exactly twelve hours apart produce the same suffix.
                string date = "_" + System.DateTime.Now.ToString("yyyy-MM-dd h:mm:ss");
                DZQZPdfUtil.log.Info("签名域时间为： " + date);
                // An empty PostionList adds no fields, and the signing pass then runs with an
                // empty name list.
                for (int i = 0; i < qzList.PostionList.Count; i++)
                {
                    imageData.SetColorTransform(0xFF0000);
                    // X and Y are parsed with the current culture. If either fails, the document
                    // and reader are closed, resMsg is set and the method returns false without
                    // signing. The partly written temporary file is left in place.
                    if (!float.TryParse(qzList.PostionList[i].X, out float x) || !float.TryParse(qzList.PostionList[i].Y, out float y))
                    {
                        resMsg = "解析xy失败";
                        DZQZPdfUtil.log.Error(resMsg);
                        pdfDoc.Close();
                        pdfReader.Close();
                        return false;
                    }
                    // Every field gets the shared size and the lower-left corner from its own
                    // position entry. The field is created without any signature value; it is
                    // filled in by the second pass.
                    Rectangle rect = new Rectangle(x, y, imgWidth, imgHeight);
                    PdfSignatureFormField signature = PdfFormField.CreateSignature(pdfDoc, rect);

                    string fieldName = "Signature" + i.ToString()+ date;
                    DZQZPdfUtil.log.Info("签名域名称为： " + fieldName);
                    // For type 3 the name is built a second time with the "dySignature" prefix.
                    // The index and the timestamp stay the same, so the plain "Signature" name is
                    // never stored.
                    if(type == 3)
                    {
                        fieldName = "dySignature" + i.ToString()+ date;
                        DZQZPdfUtil.log.Info("签名域名称为： " + fieldName);
                    }
                    signature.SetFieldName(fieldName);
                    fnameList.Add(fieldName);
                    // PageNum goes through Int32.Parse, so a non-numeric value throws
                    // FormatException, and a page number outside the document makes GetPage fail.
                    // Both end in the catch blocks after part of the temporary file has been
                    // written.
                    form.AddField(signature, pdfDoc.GetPage(Int32.Parse(qzList.PostionList[i].PageNum)));
                }
                // Closing here flushes the new fields into the temporary file and releases the
                // source. The second pass must read that finished file, so this close has to come
                // first.
                pdfDoc.Close();
                pdfReader.Close();

                // The second pass reads the temporary file and appends the signature into
                // outFilePath. That file was deleted at the start, so OpenOrCreate creates it
                // fresh.
                pdfReader = new PdfReader(tmpOutFile);
                PdfSigner pdfSigner = new PdfSigner(pdfReader, new System.IO.FileStream(outFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write), new StampingProperties().UseAppendMode());
                PdfSignatureAppearance appearance = null;
                appearance = pdfSigner.GetSignatureAppearance();
                appearance.SetLocation("税务局").SetReason("监制章").SetContact("国家税务总局");
                // The signer receives every name added in the loop, in index order. These strings
                // must equal the field names written into the temporary file, which is why each
                // name was stored at the moment it was set.
                pdfSigner.SetFieldNameList(fnameList);
                // Unlike sign(string, ...), no page rectangle or page number is set on the
                // appearance. The boxes come from the fields written in the first pass.
                appearance.SetSignatureGraphic(imageData).SetRenderingMode(RenderingMode.GRAPHIC);
                pdfSigner.SetCertificationLevel(PdfSigner.CERTIFIED_NO_CHANGES_ALLOWED);
                pdfSigner.SignExternalContainerEx(external, estimatedSize);
                GC.Collect();
                // The temporary file is deleted only on this success path. After a failure it
                // stays in TMP\DZQZ until the next two-pass call creates the file again.
                if (File.Exists(tmpOutFile))
                {
                    File.Delete(tmpOutFile);
                }
                res = true;
                DZQZPdfUtil.log.Error("iText7签章成功");
                // Clearing the retry state sends a later sign(byte[], ...) call back to its
                // 60000-byte default.
                isAddSize = false;
                size = 0;
            }
            catch (IOException ex)
            {
                // The overflow branch is the same as in sign(string, ...): the stored size equals
                // dzqzLen. Other IOExceptions are reported with the "IOException:  " prefix.
                if (ex.Message.Contains("enough space"))
                {
                    estimatedSize = estimatedSize + (DZQZIExternalSignatureContainer.dzqzLen - estimatedSize);
                    size = estimatedSize;
                    isAddSize = true;
                    DZQZPdfUtil.log.Error(ex.Message);
                    resMsg = ex.Message;
                    return false;
                }
                resMsg = "IOException:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (MyException ex)
            {
                resMsg = "MyException:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (System.Exception ex)
            {
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            resMsg = "签章成功";
            return res;
        }
        /// <summary>
        /// Same two-pass flow as the signEx overload with a type argument, but there is no
        /// "dySignature" variant. Each field name carries its own timestamp, taken inside the loop
        /// and including milliseconds.
        /// </summary>
        public bool signEx(string inFilePath, string outFilePath, byte[] imgFileData, out string resMsg)
        {
            resMsg = null;
            Boolean res = false;
            int estimatedSize = 61024;
            IExternalSignatureContainer external = new DZQZIExternalSignatureContainer();
            DZQZPdfUtil.log.Info("开始用iText签章...");
            if (File.Exists(outFilePath))
            {
                DZQZPdfUtil.log.Info("PDF文件存在...");
                File.Delete(outFilePath);
            }
            if (SaveValue.dwProvType == 1)
            {
                DZQZPdfUtil.log.Info("SaveValue.dwProvType == 1");
                DZQZIExternalSignatureContainer.userKeyType = 1;
            }
            else
            {
                DZQZPdfUtil.log.Info("SaveValue.dwProvType == 2");
                DZQZIExternalSignatureContainer.userKeyType = 2;
            }

            DZQZPdfUtil.log.Debug("imgFileDataLen:" + imgFileData.Length.ToString());
            try
            {
                PdfReader pdfReader = new PdfReader(inFilePath);

                string tmpOutPath= System.Environment.GetEnvironmentVariable("TMP") + "\\DZQZ";
                if (!Directory.Exists(tmpOutPath))
                {
                    Directory.CreateDirectory(tmpOutPath);
                }
                string tmpOutFile = tmpOutPath + "\\tmp.pdf";
                PdfDocument pdfDoc = new PdfDocument(pdfReader, new PdfWriter(tmpOutFile), new StampingProperties().UseAppendMode());
                QzListClassEx qzList = JsonConvert.DeserializeObject<QzListClassEx>(SaveValue.qzList);
                ImageData imageData = ImageDataFactory.Create(imgFileData);
                float imgHeight = imageData.GetHeight();
                float imgWidth = imageData.GetWidth();
                if (imgHeight < 60)
                {
                    imgHeight = 30;
                    imgWidth = 60;
                }
                else
                {
                    imgHeight = 113.384f;//直径40
                    imgWidth = 113.38f;
                }
                List<string> fnameList = new List<string>();
                PdfAcroForm form = PdfAcroForm.GetAcroForm(pdfDoc, true);
                for (int i = 0; i < qzList.PostionList.Count; i++)
                {
                    imageData.SetColorTransform(0xFF0000);
                    // A parse failure here behaves as in the other signEx overload: both documents
                    // are closed, resMsg is set and false is returned. Fields added for earlier
                    // entries stay in the temporary file.
                    if (!float.TryParse(qzList.PostionList[i].X, out float x) || !float.TryParse(qzList.PostionList[i].Y, out float y))
                    {
                        resMsg = "解析xy失败";
                        DZQZPdfUtil.log.Error(resMsg);
                        pdfDoc.Close();
                        pdfReader.Close();
                        return false;
                    }
                    Rectangle rect = new Rectangle(x, y, imgWidth, imgHeight);
                    PdfSignatureFormField signature = PdfFormField.CreateSignature(pdfDoc, rect);

                    // The time is read once per field and ends in ":fff" milliseconds, so names in
                    // one call can differ in their time part as well as their index. They cannot
                    // be rebuilt afterwards, which is why each one goes into fnameList at once.
                    string fieldName = "Signature" + i.ToString()+ "_" + System.DateTime.Now.ToString("yyyy-MM-dd h:mm:ss:fff");
                    signature.SetFieldName(fieldName);
                    fnameList.Add(fieldName);
                    form.AddField(signature, pdfDoc.GetPage(Int32.Parse(qzList.PostionList[i].PageNum)));
                }
                pdfDoc.Close();
                pdfReader.Close();

                pdfReader = new PdfReader(tmpOutFile);
                PdfSigner pdfSigner = new PdfSigner(pdfReader, new System.IO.FileStream(outFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write), new StampingProperties().UseAppendMode());
                PdfSignatureAppearance appearance = null;

                appearance = pdfSigner.GetSignatureAppearance();
                appearance.SetLocation("税务局").SetReason("监制章").SetContact("国家税务总局");
                pdfSigner.SetFieldNameList(fnameList);
                appearance.SetSignatureGraphic(imageData).SetRenderingMode(RenderingMode.GRAPHIC);
                pdfSigner.SetCertificationLevel(PdfSigner.CERTIFIED_NO_CHANGES_ALLOWED);
                // Signing, temp-file cleanup and the reset of the retry state follow the same
                // order as in the other signEx overload.
                pdfSigner.SignExternalContainerEx(external, estimatedSize);
                GC.Collect();
                if (File.Exists(tmpOutFile))
                {
                    File.Delete(tmpOutFile);
                }
                res = true;
                DZQZPdfUtil.log.Error("iText7签章成功");
                isAddSize = false;
                size = 0;
            }
            catch (IOException ex)
            {
                if (ex.Message.Contains("enough space"))
                {
                    estimatedSize = estimatedSize + (DZQZIExternalSignatureContainer.dzqzLen - estimatedSize);
                    size = estimatedSize;
                    isAddSize = true;
                    DZQZPdfUtil.log.Error(ex.Message);
                    resMsg = ex.Message;
                    return false;
                }
                resMsg = "IOException:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (MyException ex)
            {
                resMsg = "MyException:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (System.Exception ex)
            {
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            resMsg = "签章成功";
            return res;
        }
        /// <summary>
        /// Signs a PDF held in memory. It checks SaveValue.x/y against the target page, signs one
        /// image box, and copies the result into SaveValue.outFileStream. When outFilePath is not
        /// empty it also writes the result to disk. DZQZPdfUtil.code ends as 0 on success, 666 when
        /// the reservation was too small, and -1 for the other failures that reach the catch
        /// blocks.
        /// </summary>
        public bool sign(byte[] signFile, string outFilePath, byte[] imgFileData, out string resMsg)
        {
            Boolean res = false;
            // The default reservation is 60000 bytes. It is replaced by the recorded size when a
            // previous call ran out of space.
            int estimatedSize = 60000;
            IExternalSignatureContainer external = new DZQZIExternalSignatureContainer();
            DZQZPdfUtil.log.Info("开始用iText签章...");
            if (SaveValue.dwProvType == 1)
            {
                DZQZIExternalSignatureContainer.userKeyType = 1;
            }
            else
            {
                DZQZIExternalSignatureContainer.userKeyType = 2;
            }
           
            DZQZPdfUtil.log.Debug("imgFileDataLen:" + imgFileData.Length.ToString());

            try
            {
                // This is the only overload that picks up the size recorded by an earlier "enough
                // space" failure. A caller that retries this overload after code 666 therefore
                // reserves DZQZIExternalSignatureContainer.dzqzLen bytes instead of 60000.
                if (true == isAddSize)
                {
                    estimatedSize = size;
                }
                // Two separate MemoryStreams over the same array let one PdfDocument read the page
                // size while another reader feeds the signer. The page-size document is only read,
                // never written.
                Stream pdfStreamIn = new MemoryStream(signFile);
                MemoryStream pageSizeStream = new MemoryStream(signFile);
                PdfReader pdfReader = new PdfReader(pdfStreamIn);

                PdfDocument pdfDoc = new PdfDocument(new PdfReader(pageSizeStream));
                // SaveValue.pageNum must name a page that exists. Otherwise GetPage fails and the
                // general catch returns false with code -1.
                Rectangle maxPageRect = pdfDoc.GetPage(SaveValue.pageNum).GetPageSize();
                float maxX = maxPageRect.GetX();
                float maxY = maxPageRect.GetY();
                float maxW = maxPageRect.GetWidth();
                float maxH = maxPageRect.GetHeight();
                DZQZPdfUtil.log.Info("maxX:" + maxX.ToString() + ",maxY:" + maxY.ToString() + ",maxH:" + maxH.ToString() + ",maxW" + maxW.ToString());
                // Only the lower-left corner is checked against the page width and height. On a
                // 595-point-wide page, x = 590 passes even though a 113-point box then extends
                // past the edge, while x = 600 is rejected. Negative values are not checked.
                if (SaveValue.x > maxW || SaveValue.y > maxH)
                {
                    DZQZPdfUtil.log.Error("外送x:"+ SaveValue.x.ToString() + ",y:" + SaveValue.y.ToString() + " 超过此PDF最大尺寸，maxW:" + maxW.ToString() + ",maxH" + maxH.ToString());
                    // Code 60 is set before the throw. The MyException handler below then sets
                    // DZQZPdfUtil.code to -1, so that is the value the caller sees alongside the
                    // message.
                    DZQZPdfUtil.code = 60;
                    throw new MyException("外送xy参数错误，超过最大尺寸");
                }
                MemoryStream signedPdfStream = new MemoryStream();
                // The signed PDF is collected in memory so it can be returned through
                // SaveValue.outFileStream and optionally written to disk afterwards.
                PdfSigner pdfSigner = new PdfSigner(pdfReader, signedPdfStream, new StampingProperties().UseAppendMode());
                PdfSignatureAppearance appearance = pdfSigner.GetSignatureAppearance();
                // This overload sets a different reason and no location, so its signature
                // dictionary differs from the ones written by the other signing methods.
                appearance.SetReason("文档校验").SetContact("国家税务总局");
                pdfSigner.GetFieldName();
                
                ImageData imgData = ImageDataFactory.Create(imgFileData);
                float x = SaveValue.x;
                float y = SaveValue.y;
                float imgHeight = imgData.GetHeight();
                float imgWidth = imgData.GetWidth();
                float dx = imgData.GetDpiX();
                float dy = imgData.GetDpiY();
                imgHeight = imgData.GetHeight();
                imgWidth = imgData.GetWidth();
                if (imgHeight < 60)
                {
                    imgHeight = 30;
                    imgWidth = 60;
                }
                else
                {
                    imgHeight = 113.384f;//直径40
                    imgWidth = 113.38f;
                }
                
                imgData.SetColorTransform(0xFF0000);
                // The box uses the same size rule and lower-left placement as sign(string, ...),
                // with the coordinates that passed the page check above.
                Rectangle rect = new Rectangle(x, y, imgWidth, imgHeight);
                appearance.SetPageRect(rect).SetPageNumber(SaveValue.pageNum).SetSignatureGraphic(imgData).SetRenderingMode(RenderingMode.GRAPHIC);
                DZQZPdfUtil.log.Debug("签章预留空间estimatedSize:" + estimatedSize.ToString());
                // No certification level is set in this overload. PdfSigner's default then
                // applies, so this is an approval signature rather than a certification signature.
                pdfSigner.SignExternalContainer(external, estimatedSize);
                res = true;
                // The bytes are taken only after the signing call has returned, because PdfSigner
                // writes the complete document to the stream at that point.
                byte[] signedPdf = signedPdfStream.ToArray();
                SaveValue.outFileStream = null;
                DZQZPdfUtil.log.Info("iText7签章成功,len:" + signedPdf.Length.ToString());
                // The buffer is 128 bytes longer than the signed PDF, and the extra bytes stay
                // zero. A 50000-byte result gives a 50128-byte buffer whose last 128 bytes are
                // zero, so readers of the buffer need the real length, which is logged above.
                SaveValue.outFileStream = new byte[signedPdf.Length + 128];

                Array.Copy(signedPdf, SaveValue.outFileStream, signedPdf.Length);
                // An empty outFilePath keeps the result in memory only. Otherwise any existing
                // file is replaced, because FileMode.Create truncates it.
                if (outFilePath.Length > 0)
                {
                    if (File.Exists(outFilePath))
                    {
                        File.Delete(outFilePath);
                    }
                    FileStream outFile = new FileStream(outFilePath, FileMode.Create);
                    outFile.Write(signedPdf, 0, signedPdf.Length);
                    outFile.Close();
                }
                // The retry state is cleared only after the disk copy has been written. An
                // exception during the write keeps the old size and reports failure.
                isAddSize = false;
                size = 0;
                // The device is closed only on this path. The catch blocks return without calling
                // CloseDev.
                DZQZIExternalSignatureContainer.CloseDev();

            }
            catch (IOException ex)
            {
                if (ex.Message.Contains("enough space"))
                {
                    // Here the reservation is set straight to dzqzLen. Code 666 tells the caller
                    // that calling this overload again will reserve that size.
                    estimatedSize = DZQZIExternalSignatureContainer.dzqzLen;
                    size = estimatedSize;
                    isAddSize = true;
                    DZQZPdfUtil.log.Error(ex.Message);
                    resMsg = ex.Message;
                    DZQZPdfUtil.code = 666;
                    DZQZPdfUtil.log.Info("空间不够，需要输出扩充空间");
                    return false;
                }
                // Other IOExceptions, such as an unreadable PDF, return false with code -1.
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                DZQZPdfUtil.code = -1;
                return false;
            }
            catch (MyException ex)
            {
                resMsg = "Exception:  " + ex.Message;
                res = false;
                DZQZPdfUtil.log.Error(resMsg);
                DZQZPdfUtil.code = -1;
                return false;
            }
            catch (System.Exception ex)
            {
                resMsg = "Exception:  " + ex.Message;
                res = false;
                DZQZPdfUtil.log.Error(resMsg);
                DZQZPdfUtil.code = -1;
                return false;
            }
            resMsg = "签章成功";
            DZQZPdfUtil.code = 0;
            return res;
        }
        /// <summary>
        /// Cuts the seal image into fgNum slices with TransImageOpacity.CutImage and draws them
        /// across consecutive pages in groups. Each group after the first starts overlapNum pages
        /// back, so neighbouring groups share pages. Every page then gets one signature field, and
        /// a second pass signs all the fields. pdfFileFlag 1 means pdfFile holds PDF bytes, and 2
        /// means it holds a file path.
        /// </summary>
        public bool signPagingSealEx(int overlapNum, byte[] pdfFile, int pdfFileFlag, string outFilePath, byte[] imgFileData, out string resMsg)
        {
            resMsg = null;
            Boolean res = false;
            // The reservation is fixed at 61024 bytes, as in the other two-pass methods.
            int estimatedSize = 61024;
            IExternalSignatureContainer external = new DZQZIExternalSignatureContainer();
            DZQZPdfUtil.log.Info("开始用iText签章...");
            if (File.Exists(outFilePath))
            {
                File.Delete(outFilePath);
            }
            if (SaveValue.dwProvType == 1)
            {
                DZQZIExternalSignatureContainer.userKeyType = 1;
            }
            else
            {
                DZQZIExternalSignatureContainer.userKeyType = 2;
            }
            try
            {
                PdfReader pdfReader = null;
                // pdfFile is read in place as the PDF content.
                if (pdfFileFlag == 1)
                {
                    pdfReader = new PdfReader(new System.IO.MemoryStream(pdfFile));
                }
                else if (pdfFileFlag == 2)
                {
                    // The bytes are decoded with the system default encoding and used as a path.
                    // Any other flag leaves pdfReader null, and constructing the PdfDocument below
                    // then throws inside the try.
                    pdfReader = new PdfReader(Encoding.Default.GetString(pdfFile));
                }
                // The same shared TMP\DZQZ\tmp.pdf as in signEx, so this call must not overlap any
                // other two-pass call.
                string tmpOutPath = System.Environment.GetEnvironmentVariable("TMP") + "\\DZQZ";
                if (!Directory.Exists(tmpOutPath))
                {
                    Directory.CreateDirectory(tmpOutPath);
                }
                string tmpOutFile = tmpOutPath + "\\tmp.pdf";
                PdfDocument pdfDoc = new PdfDocument(pdfReader, new PdfWriter(tmpOutFile), new StampingProperties().UseAppendMode());
                int fgNum = SaveValue.fgNum;
                PdfAcroForm form = PdfAcroForm.GetAcroForm(pdfDoc, true);
                int totalPage = pdfDoc.GetNumberOfPages();
                // Each group adds fgNum - overlapNum pages beyond the pages it shares. With 10
                // pages, fgNum 4 and overlapNum 1: allSignNum = (10 - 1) / 3 = 3 full groups,
                // covering pages 1-4, 4-7 and 7-10, and leftSign = 9 % 3 = 0, so no remainder
                // group runs. fgNum equal to overlapNum divides by zero and ends in the general
                // catch.
                int leftSign = (totalPage - overlapNum) % (fgNum - overlapNum);
                int allSignNum = (totalPage - overlapNum) / (fgNum - overlapNum);
                int i = 1;
                // One slice per page of a full group. The same list is reused for every group, so
                // each group repeats the same sequence of slices.
                List<byte[]> imgList = TransImageOpacity.CutImage(imgFileData, fgNum); 
                Document document = new Document(pdfDoc);
                for (int j = 1; j <= allSignNum; j++)
                {
                    // Stepping i back by overlapNum makes each later group start on the last
                    // overlapNum pages of the previous one. In the 10-page example, the second
                    // group starts at 5 - 1 = 4.
                    if (j != 1)
                    {
                        i = i - overlapNum;
                    }
                

                    // i moves forward one page per slice, so after a group it points one past the
                    // group's last page.
                    for (int k = 0; k < imgList.Count; k++)
                    {
                        ImageData imageData = ImageDataFactory.Create(imgList[k]);
                        float imgHeight = imageData.GetHeight();
                        float imgWidth = imageData.GetWidth();
                        if (imgHeight < 60)
                        {
                            imgHeight = 30;
                            imgWidth = 60;
                        }
                        else
                        {
                            imgHeight = 113.384f;//直径40
                            imgWidth = 113.38f;
                        }
                        float x = SaveValue.x;
                        float y = SaveValue.y;
                        imageData.SetColorTransform(0xFF0000);
                        // The slice is drawn into the page content of the temporary file. It is
                        // visible whether or not a field is added for this page.
                        PdfCanvas pdfCanvas = new PdfCanvas(pdfDoc.GetPage(i));
                        // The fourth argument is the box height chosen above. The drawn image and
                        // the field rectangle share the same lower-left corner.
                        pdfCanvas.AddImage(imageData, x, y, imgHeight, false, false);
                        Rectangle rect = new Rectangle(x, y, imgWidth, imgHeight);
                        PdfSignatureFormField signature = PdfFormField.CreateSignature(pdfDoc, rect);
                        // Field names are "Signature" plus the page number. The name list built
                        // after the loops relies on this to rebuild every name from the page
                        // numbers alone.
                        signature.SetFieldName("Signature" + i.ToString());
                        // In a later group, the first overlapNum slices fall on pages that already
                        // got a field from the previous group. They are drawn, but no second field
                        // is added. In the 10-page example, page 4 keeps the field from group 1
                        // only.
                        if (j == 1 || k >= overlapNum)
                        {
                            form.AddField(signature, pdfDoc.GetPage(i));
                        }
                        i++;
                    }
                }
                // The remainder group covers the pages left after the full groups, plus overlapNum
                // shared pages before them. With 8 pages, fgNum 4 and overlapNum 1: allSignNum = 7
                // / 3 = 2 and leftSign = 7 % 3 = 1. After pages 1-4 and 4-7, i is 8, steps back to
                // 7, and two slices land on pages 7 and 8; only page 8 gets a new field.
                if (leftSign != 0 || allSignNum == 0)
                {
                    // The image is cut again, this time into as many slices as the remainder group
                    // has pages, so the seal is split across these pages rather than the full
                    // fgNum.
                    List<byte[]> imgList2 = TransImageOpacity.CutImage(imgFileData, leftSign + overlapNum);
                    i = i - overlapNum;
                    for (int k = 0; k < imgList2.Count; k++)
                    {
                        ImageData imageData = ImageDataFactory.Create(imgList2[k]);
                        float imgHeight = imageData.GetHeight();
                        float imgWidth = imageData.GetWidth();
                        if (imgHeight < 60)
                        {
                            imgHeight = 30;
                            imgWidth = 60;
                        }
                        else
                        {
                            imgHeight = 113.384f;//直径40
                            imgWidth = 113.38f;
                        }
                        float x = SaveValue.x;
                        float y = SaveValue.y;
                        PdfCanvas pdfCanvas = new PdfCanvas(pdfDoc.GetPage(i));
                        pdfCanvas.AddImage(imageData, x, y, imgHeight, false, false);
                        Rectangle rect = new Rectangle(x, y, imgWidth, imgHeight);
                        PdfSignatureFormField signature = PdfFormField.CreateSignature(pdfDoc, rect);
                        signature.SetFieldName("Signature" + i.ToString());
                        // Only pages past the shared ones get a field, matching the full-group
                        // rule for groups after the first.
                        if (k >= overlapNum)
                        {
                            form.AddField(signature, pdfDoc.GetPage(i));
                        }
                        i++;
                    }
                }
                // Closing the Document wrapper and pdfDoc writes the drawn images and fields to
                // the temporary file. This must happen before the signer reopens that file below.
                document.Close();
                pdfDoc.Close();
                pdfReader.Close();
                pdfReader = new PdfReader(tmpOutFile);
                PdfSigner pdfSigner = new PdfSigner(pdfReader, new System.IO.FileStream(outFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write), new StampingProperties().UseAppendMode());
                PdfSignatureAppearance appearance = null;


                List<string> fnameList = new List<string>();
                // i ends one past the last stamped page, so the names run from Signature1 to
                // Signature{i - 1}. They match the fields above because every page in that range
                // received exactly one field.
                for (int n = 1; n < i; n++)
                {
                    fnameList.Add("Signature" + n.ToString());
                }

                appearance = pdfSigner.GetSignatureAppearance();
                appearance.SetLocation("税务局").SetReason("监制章").SetContact("国家税务总局");

                pdfSigner.SetFieldNameList(fnameList);
                // The slices are already part of the page content, so the field appearances carry
                // text only.
                appearance.SetRenderingMode(RenderingMode.DESCRIPTION);
                pdfSigner.SetCertificationLevel(PdfSigner.CERTIFIED_NO_CHANGES_ALLOWED);
                // Signing uses the whole name list with one reservation of estimatedSize bytes.
                // The "enough space" handling below is the same as in the other two-pass methods.
                pdfSigner.SignExternalContainerEx(external, estimatedSize);
                GC.Collect();
                if (File.Exists(tmpOutFile))
                {
                    File.Delete(tmpOutFile);
                }
                res = true;
                DZQZPdfUtil.log.Error("iText7签章成功");
                isAddSize = false;
                size = 0;
            }
            catch (IOException ex)
            {
                if (ex.Message.Contains("enough space"))
                {
                    estimatedSize = estimatedSize + (DZQZIExternalSignatureContainer.dzqzLen - estimatedSize);
                    size = estimatedSize;
                    isAddSize = true;
                    DZQZPdfUtil.log.Error(ex.Message);
                    resMsg = ex.Message;
                    return false;
                }
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (MyException ex)
            {
                resMsg = "Exception:  " + ex.Message;
                res = true;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (System.Exception ex)
            {
                resMsg = "Exception:  " + ex.Message;
                res = true;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            resMsg = "签章成功";
            return res;
        }

        /// <summary>
        /// Variant of signPagingSealEx selected by pagingType. 0 places slices on consecutive
        /// pages; any other value steps two pages at a time from page 1, and 2 starts from page 2,
        /// so the slices land on even pages. Field names are "qfSignature" plus the page number
        /// plus one timestamp shared by all fields of the call.
        /// </summary>
        public bool signPagingSealEx2(int pagingType, int overlapNum, byte[] pdfFile, int pdfFileFlag, string outFilePath, byte[] imgFileData, out string resMsg)
        {
            resMsg = null;
            Boolean res = false;
            int estimatedSize = 61024;
            IExternalSignatureContainer external = new DZQZIExternalSignatureContainer();
            DZQZPdfUtil.log.Info("开始用iText签章...");
            if (File.Exists(outFilePath))
            {
                File.Delete(outFilePath);
            }
            if (SaveValue.dwProvType == 1)
            {
                DZQZIExternalSignatureContainer.userKeyType = 1;
            }
            else
            {
                DZQZIExternalSignatureContainer.userKeyType = 2;
            }
            try
            {
                PdfReader pdfReader = null;
                if (pdfFileFlag == 1)
                {
                    pdfReader = new PdfReader(new System.IO.MemoryStream(pdfFile));
                }
                else if (pdfFileFlag == 2)
                {
                    pdfReader = new PdfReader(Encoding.Default.GetString(pdfFile));
                }
                string tmpOutPath = System.Environment.GetEnvironmentVariable("TMP") + "\\DZQZ";
                if (!Directory.Exists(tmpOutPath))
                {
                    Directory.CreateDirectory(tmpOutPath);
                }
                string tmpOutFile = tmpOutPath + "\\tmp.pdf";
                PdfDocument pdfDoc = new PdfDocument(pdfReader, new PdfWriter(tmpOutFile), new StampingProperties().UseAppendMode());
                int fgNum = SaveValue.fgNum;
                PdfAcroForm form = PdfAcroForm.GetAcroForm(pdfDoc, true);
                int totalPage = pdfDoc.GetNumberOfPages();
                // leftSign and allSignNum are computed from the original fgNum, before the
                // alternate-page branch can lower it. They still describe consecutive-page
                // grouping and are adjusted below.
                int leftSign = (totalPage - overlapNum) % (fgNum - overlapNum);
                int allSignNum = (totalPage - overlapNum) / (fgNum - overlapNum);
                int i = 1;
                int j = 1;
                // j records the first page index. The name list after the loops starts from j.
                if (pagingType != 0)
                {
                    // For alternate pages, sealNum is the page count halved and rounded up: 7
                    // pages give 7 % 2 + 7 / 2 = 1 + 3 = 4. The slice count is capped at that
                    // value, so 7 pages with fgNum 6 produce 4 slices.
                    int sealNum = totalPage % 2 + totalPage / 2;
                    if(sealNum < fgNum)
                    {
                        fgNum = sealNum;
                    }
                    // allSignNum is halved with integer division unless it is exactly 1, so 3 full
                    // groups become 1 and 0 stays 0.
                    if(allSignNum != 1)
                    {
                        allSignNum = allSignNum / 2;
                    }
                    
                    
                }
                if (pagingType == 2)
                {
                    i = 2;
                    j = 2;
                    // With pagingType 2, a one-page document has no page 2. The method closes the
                    // document and reader and returns false, leaving resMsg null.
                    if(i > totalPage)
                    {
                        DZQZPdfUtil.log.Warn("起始页大于总页数，盖章失败");
                        pdfDoc.Close();
                        pdfReader.Close();
                        return false;
                    }
                }
                List<byte[]> imgList = TransImageOpacity.CutImage(imgFileData, fgNum); 
                Document document = new Document(pdfDoc);
                // The timestamp ends in a colon and goes after the page number. It is taken once,
                // so the name list built later reproduces every field name exactly.
                string date = "_" + System.DateTime.Now.ToString("yyyy-MM-dd h:mm:ss:");
                DZQZPdfUtil.log.Info("签名域时间为："+ date);
                for (int len = 1; len <= allSignNum; len++)
                {
                    if (len != 1)
                    {
                        i = i - overlapNum;
                    }
                

                    for (int k = 0; k < imgList.Count; k++)
                    {
                        // The slice loop stops as soon as the page index passes the last page. In
                        // alternate mode i grows by 2 and can overshoot inside a group.
                        if(i > totalPage)
                        {
                            break;
                        }
                        ImageData imageData = ImageDataFactory.Create(imgList[k]);
                        float imgHeight = imageData.GetHeight();
                        float imgWidth = imageData.GetWidth();
                        if (imgHeight < 60)
                        {
                            imgHeight = 30;
                            imgWidth = 60;
                        }
                        else
                        {
                            imgHeight = 113.384f;//直径40
                            imgWidth = 113.38f;
                        }
                        float x = SaveValue.x;
                        float y = SaveValue.y;
                        imageData.SetColorTransform(0xFF0000);
                        PdfCanvas pdfCanvas = new PdfCanvas(pdfDoc.GetPage(i));
                        pdfCanvas.AddImage(imageData, x, y, imgHeight, false, false);
                        Rectangle rect = new Rectangle(x, y, imgWidth, imgHeight);
                        PdfSignatureFormField signature = PdfFormField.CreateSignature(pdfDoc, rect);
                        signature.SetFieldName("qfSignature" + i.ToString()+ date);
                        DZQZPdfUtil.log.Info("签名域名称为： qfSignature" + i.ToString() + date);
                        // As in signPagingSealEx, pages a later group shares with the previous one
                        // are drawn on but get no second field.
                        if (len == 1 || k >= overlapNum)
                        {
                            form.AddField(signature, pdfDoc.GetPage(i));
                        }
                        // Example for pagingType 1 with 5 pages, fgNum 4 and overlapNum 0: sealNum
                        // = 3 caps fgNum at 3, and allSignNum = 5 / 4 = 1 is kept. The one group
                        // puts slices on pages 1, 3 and 5, and i ends at 7, which skips the
                        // remainder because 7 > 5.
                        if (pagingType == 0)
                        {
                            i++;
                        }
                        else
                        {
                            i = i + 2;
                        }

                    }
                }
                // The remainder runs only while pages remain; the i <= totalPage test keeps
                // GetPage within the document. In alternate mode leftSign is halved and rounded
                // up, so 3 becomes 1 + 1 = 2.
                if((leftSign != 0 || allSignNum == 0) && i <= totalPage)
                {
                    if(pagingType != 0)
                    {
                        leftSign = (leftSign % 2 + leftSign / 2);
                    }
                    // The remainder slices are cut from the full image again, sized for leftSign
                    // new pages plus overlapNum shared ones.
                    List<byte[]> imgList2 = TransImageOpacity.CutImage(imgFileData, leftSign + overlapNum);
                    i = i - overlapNum;
                    for (int k = 0; k < imgList2.Count; k++)
                    {
                        ImageData imageData = ImageDataFactory.Create(imgList2[k]);
                        float imgHeight = imageData.GetHeight();
                        float imgWidth = imageData.GetWidth();
                        if (imgHeight < 60)
                        {
                            imgHeight = 30;
                            imgWidth = 60;
                        }
                        else
                        {
                            imgHeight = 113.384f;//直径40
                            imgWidth = 113.38f;
                        }
                        float x = SaveValue.x;
                        float y = SaveValue.y;
                        PdfCanvas pdfCanvas = new PdfCanvas(pdfDoc.GetPage(i));
                        pdfCanvas.AddImage(imageData, x, y, imgHeight, false, false);
                        Rectangle rect = new Rectangle(x, y, imgWidth, imgHeight);
                        PdfSignatureFormField signature = PdfFormField.CreateSignature(pdfDoc, rect);
                        signature.SetFieldName("qfSignature" + i.ToString()+ date);
                        DZQZPdfUtil.log.Info("签名域名称为： qfSignature" + i.ToString() + date);
                        if (k >= overlapNum)
                        {
                            form.AddField(signature, pdfDoc.GetPage(i));
                        }
                        if (pagingType == 0)
                        {
                            i++;
                        }
                        else
                        {
                            i = i + 2;
                        }
                    }
                }
                document.Close();
                pdfDoc.Close();
                pdfReader.Close();
                pdfReader = new PdfReader(tmpOutFile);
                PdfSigner pdfSigner = new PdfSigner(pdfReader, new System.IO.FileStream(outFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write), new StampingProperties().UseAppendMode());
                PdfSignatureAppearance appearance = null;


                List<string> fnameList = new List<string>();
                // The names are generated for every page from j to totalPage, using the same step
                // as the drawing loops, not from the pages actually stamped. The name list and the
                // fields therefore agree only when the loops reached each of those pages.
                for (int n = j; n <= totalPage; )
                {
                    fnameList.Add("qfSignature" + n.ToString() + date);
                    DZQZPdfUtil.log.Info("签名域名称为： qfSignature" + n.ToString() + date);
                    if (pagingType == 0)
                    {
                        n++;
                    }
                    else
                    {
                        n = n + 2;
                    }
                }

                appearance = pdfSigner.GetSignatureAppearance();
                appearance.SetLocation("税务局").SetReason("监制章").SetContact("国家税务总局");

                pdfSigner.SetFieldNameList(fnameList);
                // As in signPagingSealEx, the visible slices are already in the page content, and
                // the field appearances show text only.
                appearance.SetRenderingMode(RenderingMode.DESCRIPTION);
                //根据PDF里public final static int CERTIFIED_NO_CHANGES_ALLOWED       = 1;                                        
                pdfSigner.SetCertificationLevel(PdfSigner.CERTIFIED_NO_CHANGES_ALLOWED);
                pdfSigner.SignExternalContainerEx(external, estimatedSize);
                GC.Collect();
                if (File.Exists(tmpOutFile))
                {
                    File.Delete(tmpOutFile);
                }
                res = true;
                DZQZPdfUtil.log.Error("iText7签章成功");
                isAddSize = false;
                size = 0;
            }
            catch (IOException ex)
            {
                if (ex.Message.Contains("enough space"))
                {
                    estimatedSize = estimatedSize + (DZQZIExternalSignatureContainer.dzqzLen - estimatedSize);
                    size = estimatedSize;
                    isAddSize = true;
                    DZQZPdfUtil.log.Error(ex.Message);
                    resMsg = ex.Message;
                    return false;
                }
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (MyException ex)
            {
                resMsg = "Exception:  " + ex.Message;
                res = true;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (System.Exception ex)
            {
                resMsg = "Exception:  " + ex.Message;
                res = true;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            resMsg = "签章成功";
            return res;
        }

        /// <summary>
        /// Cross-page seal without overlap. For each full group of fgNum consecutive pages, the
        /// image is cut into fgNum slices, one per page. A remainder group cuts it again into
        /// leftSign slices. Every page gets one slice and one "Signature" field numbered by its
        /// page, and a second pass signs all the fields.
        /// </summary>
        public bool signPagingSeal(byte[] pdfFile, int pdfFileFlag, string outFilePath, byte[] imgFileData, out string resMsg)
        {
            resMsg = null;
            Boolean res = false;
            int estimatedSize = 61024;
            IExternalSignatureContainer external = new DZQZIExternalSignatureContainer();
            DZQZPdfUtil.log.Info("开始用iText签章...");
            if (File.Exists(outFilePath))
            {
                File.Delete(outFilePath);
            }
            if (SaveValue.dwProvType == 1)
            {
                DZQZIExternalSignatureContainer.userKeyType = 1;
            }
            else
            {
                DZQZIExternalSignatureContainer.userKeyType = 2;
            }
            try
            {
                PdfReader pdfReader = null;
                if (pdfFileFlag == 1)
                {
                    pdfReader = new PdfReader(new System.IO.MemoryStream(pdfFile));
                }
                else if (pdfFileFlag == 2)
                {
                    pdfReader = new PdfReader(Encoding.Default.GetString(pdfFile));
                }
                string tmpOutPath = System.Environment.GetEnvironmentVariable("TMP") + "\\DZQZ";
                if (!Directory.Exists(tmpOutPath))
                {
                    Directory.CreateDirectory(tmpOutPath);
                }
                string tmpOutFile = tmpOutPath + "\\tmp.pdf";
                PdfDocument pdfDoc = new PdfDocument(pdfReader, new PdfWriter(tmpOutFile), new StampingProperties().UseAppendMode());
                int fgNum = SaveValue.fgNum;
                PdfAcroForm form = PdfAcroForm.GetAcroForm(pdfDoc, true);
                int totalPage = pdfDoc.GetNumberOfPages();
                // With 7 pages and fgNum 3: allSignNum = 2 covers pages 1-6, and leftSign = 1 puts
                // a single slice on page 7. Fewer pages than fgNum makes allSignNum 0, so the
                // remainder group handles the whole document. fgNum 0 divides by zero and ends in
                // the general catch.
                int leftSign = totalPage % fgNum;
                int allSignNum = totalPage / fgNum;
                int i = 1;
                List<byte[]> imgList = TransImageOpacity.CutImage(imgFileData, fgNum); 
                Document document = new Document(pdfDoc);
                for (int j = 1; j <= allSignNum; j++)
                {
                    for (int k = 0; k < imgList.Count; k++)
                    {
                        ImageData imageData = ImageDataFactory.Create(imgList[k]);
                        float imgHeight = imageData.GetHeight();
                        float imgWidth = imageData.GetWidth();
                        if (imgHeight < 60)
                        {
                            imgHeight = 30;
                            imgWidth = 60;
                        }
                        else
                        {
                            imgHeight = 113.384f;//直径40
                            imgWidth = 113.38f;
                        }
                        float x = SaveValue.x;
                        float y = SaveValue.y;
                        // Only slices in full groups get this color transform. Remainder slices
                        // below are created without it.
                        imageData.SetColorTransform(0xFF0000);
                        PdfCanvas pdfCanvas = new PdfCanvas(pdfDoc.GetPage(i));
                        pdfCanvas.AddImage(imageData, x, y, imgHeight, false, false);
                        Rectangle rect = new Rectangle(x, y, imgWidth, imgHeight);
                        PdfSignatureFormField signature = PdfFormField.CreateSignature(pdfDoc, rect);
                        signature.SetFieldName("Signature" + i.ToString());
                        form.AddField(signature, pdfDoc.GetPage(i));
                        i++;
                    }
                }
                // i continues from where the full groups stopped, so the remainder starts on the
                // first page after the last full group.
                if (leftSign != 0)
                {
                    // The remainder slices come from cutting the whole image into leftSign pieces,
                    // so each of them is wider than a full-group slice.
                    List<byte[]> imgList2 = TransImageOpacity.CutImage(imgFileData, leftSign);
                    for (int k = 0; k < imgList2.Count; k++)
                    {
                        ImageData imageData = ImageDataFactory.Create(imgList2[k]);
                        float imgHeight = imageData.GetHeight();
                        float imgWidth = imageData.GetWidth();
                        if (imgHeight < 60)
                        {
                            imgHeight = 30;
                            imgWidth = 60;
                        }
                        else
                        {
                            imgHeight = 113.384f;//直径40
                            imgWidth = 113.38f;
                        }
                        float x = SaveValue.x;
                        float y = SaveValue.y;
                        PdfCanvas pdfCanvas = new PdfCanvas(pdfDoc.GetPage(i));
                        pdfCanvas.AddImage(imageData, x, y, imgHeight, false, false);
                        Rectangle rect = new Rectangle(x, y, imgWidth, imgHeight);
                        PdfSignatureFormField signature = PdfFormField.CreateSignature(pdfDoc, rect);
                        signature.SetFieldName("Signature" + i.ToString());
                        form.AddField(signature, pdfDoc.GetPage(i));
                        i++;
                    }
                }
                document.Close();
                pdfDoc.Close();
                pdfReader.Close();
                pdfReader = new PdfReader(tmpOutFile);
                PdfSigner pdfSigner = new PdfSigner(pdfReader, new System.IO.FileStream(outFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write), new StampingProperties().UseAppendMode());
                PdfSignatureAppearance appearance = null;


                List<string> fnameList = new List<string>();
                // Every page from 1 to totalPage received exactly one field, so the names run from
                // Signature1 to Signature{totalPage}.
                for (int n = 1; n < i; n++)
                {
                    fnameList.Add("Signature" + n.ToString());
                }

                appearance = pdfSigner.GetSignatureAppearance();
                appearance.SetLocation("税务局").SetReason("监制章").SetContact("国家税务总局");

                pdfSigner.SetFieldNameList(fnameList);
                appearance.SetRenderingMode(RenderingMode.DESCRIPTION);
                pdfSigner.SetCertificationLevel(PdfSigner.CERTIFIED_NO_CHANGES_ALLOWED);
                pdfSigner.SignExternalContainerEx(external, estimatedSize);
                GC.Collect();
                if (File.Exists(tmpOutFile))
                {
                    File.Delete(tmpOutFile);
                }
                res = true;
                DZQZPdfUtil.log.Error("iText7签章成功");
                isAddSize = false;
                size = 0;
            }
            catch (IOException ex)
            {
                if (ex.Message.Contains("enough space"))
                {
                    estimatedSize = estimatedSize + (DZQZIExternalSignatureContainer.dzqzLen - estimatedSize);
                    size = estimatedSize;
                    isAddSize = true;
                    DZQZPdfUtil.log.Error(ex.Message);
                    resMsg = ex.Message;
                    return false;
                }
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (MyException ex)
            {
                resMsg = "Exception:  " + ex.Message;
                res = true;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (System.Exception ex)
            {
                resMsg = "Exception:  " + ex.Message;
                res = true;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            resMsg = "签章成功";
            return res;
        }
        /// <summary>
        /// Single-loop form of signPagingSeal. It runs one extra group when leftSign is not zero
        /// and re-cuts the image into leftSign slices for that group. Boxes use each slice's own
        /// reported width and height instead of the fixed sizes, and no Document wrapper is
        /// created.
        /// </summary>
        public bool signPagingSealEx(byte[] pdfFile, int pdfFileFlag, string outFilePath, byte[] imgFileData, out string resMsg)
        {
            resMsg = null;
            Boolean res = false;
            int estimatedSize = 61024;
            IExternalSignatureContainer external = new DZQZIExternalSignatureContainer();
            DZQZPdfUtil.log.Info("开始用iText签章...");
            if (File.Exists(outFilePath))
            {
                File.Delete(outFilePath);
            }
            if (SaveValue.dwProvType == 1)
            {
                DZQZIExternalSignatureContainer.userKeyType = 1;
            }
            else
            {
                DZQZIExternalSignatureContainer.userKeyType = 2;
            }
            try
            {
                PdfReader pdfReader = null;
                if (pdfFileFlag == 1)
                {
                    pdfReader = new PdfReader(new System.IO.MemoryStream(pdfFile));
                }
                else if (pdfFileFlag == 2)
                {
                    pdfReader = new PdfReader(Encoding.Default.GetString(pdfFile));
                }
                string tmpOutPath = System.Environment.GetEnvironmentVariable("TMP") + "\\DZQZ";
                if (!Directory.Exists(tmpOutPath))
                {
                    Directory.CreateDirectory(tmpOutPath);
                }
                string tmpOutFile = tmpOutPath + "\\tmp.pdf";
                PdfDocument pdfDoc = new PdfDocument(pdfReader, new PdfWriter(tmpOutFile), new StampingProperties().UseAppendMode());
                int fgNum = SaveValue.fgNum;
                PdfAcroForm form = PdfAcroForm.GetAcroForm(pdfDoc, true);
                int totalPage = pdfDoc.GetNumberOfPages();
                int leftSign = totalPage % fgNum;
                int allSignNum = totalPage / fgNum;
                int i = 1;
                List<byte[]> imgList = TransImageOpacity.CutImage(imgFileData, fgNum);
                // Example: 7 pages and fgNum 3 give allSignNum 2 and leftSign 1. j runs from 1 to
                // 3, and the third group re-cuts the image into one slice for page 7.
                for (int j = 1; j <= allSignNum + (leftSign != 0 ? 1 : 0); j++)
                {
                    // imgList is replaced only for the final group, so every earlier group uses
                    // the fgNum-way cut.
                    if (j > allSignNum)
                    {
                        imgList = TransImageOpacity.CutImage(imgFileData, leftSign);
                    }
                    for (int k = 0; k < imgList.Count; k++)
                    {
                        ImageData imageData = ImageDataFactory.Create(imgList[k]);
                        float imgHeight = imageData.GetHeight();
                        float imgWidth = imageData.GetWidth();
                        float x = SaveValue.x;
                        float y = SaveValue.y;
                        // The field rectangle follows the slice image's own size, not the 60 x 30
                        // or 113.38-point boxes used elsewhere.
                        Rectangle rect = new Rectangle(x, y, imgWidth, imgHeight);
                        imageData.SetColorTransform(0xFF0000);
                        PdfCanvas pdfCanvas = new PdfCanvas(pdfDoc.GetPage(i));
                        pdfCanvas.AddImage(imageData, x, y, imgHeight, false, false);
                        PdfSignatureFormField signature = PdfFormField.CreateSignature(pdfDoc, rect);
                        signature.SetFieldName("Signature" + i.ToString());
                        form.AddField(signature, pdfDoc.GetPage(i));
                        i++;
                    }
                }
                pdfDoc.Close();
                pdfReader.Close();
                pdfReader = new PdfReader(tmpOutFile);
                PdfSigner pdfSigner = new PdfSigner(pdfReader, new System.IO.FileStream(outFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write), new StampingProperties().UseAppendMode());
                PdfSignatureAppearance appearance = null;


                List<string> fnameList = new List<string>();
                for (int n = 1; n < i; n++)
                {
                    fnameList.Add("Signature" + n.ToString());
                }

                appearance = pdfSigner.GetSignatureAppearance();
                appearance.SetLocation("税务局").SetReason("监制章").SetContact("国家税务总局");

                pdfSigner.SetFieldNameList(fnameList);
                appearance.SetRenderingMode(RenderingMode.DESCRIPTION);
                pdfSigner.SetCertificationLevel(PdfSigner.CERTIFIED_NO_CHANGES_ALLOWED);
                pdfSigner.SignExternalContainerEx(external, estimatedSize);
                GC.Collect();
                if (File.Exists(tmpOutFile))
                {
                    File.Delete(tmpOutFile);
                }
                res = true;
                DZQZPdfUtil.log.Error("iText7签章成功");
                isAddSize = false;
                size = 0;
            }
            catch (IOException ex)
            {
                if (ex.Message.Contains("enough space"))
                {
                    estimatedSize = estimatedSize + (DZQZIExternalSignatureContainer.dzqzLen - estimatedSize);
                    size = estimatedSize;
                    isAddSize = true;
                    DZQZPdfUtil.log.Error(ex.Message);
                    resMsg = ex.Message;
                    return false;
                }
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (MyException ex)
            {
                resMsg = "Exception:  " + ex.Message;
                res = true;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            catch (System.Exception ex)
            {
                resMsg = "Exception:  " + ex.Message;
                res = true;
                DZQZPdfUtil.log.Error(resMsg);
                return false;
            }
            resMsg = "签章成功";
            return res;
        }
        /// <summary>
        /// Sets the image, rectangle and page on the signer's appearance with GRAPHIC rendering. It
        /// does not sign, so it only affects the result if it is called before the signer's signing
        /// call.
        /// </summary>
        private void doImageStamp(PdfSigner pdfSigner, byte[] imgBytes, float leftBottomX, float leftBottomY, float imgWidth, float imgHeight, int pageNum)
        {
            ImageData imageData = ImageDataFactory.Create(imgBytes);
            PdfSignatureAppearance appearance = pdfSigner.GetSignatureAppearance();
            Rectangle rect = new Rectangle(leftBottomX, leftBottomY, imgWidth, imgHeight);
            appearance.SetPageRect(rect).SetPageNumber(pageNum).SetSignatureGraphic(imageData).SetRenderingMode(RenderingMode.GRAPHIC);
        }
        /// <summary>
        /// Verifies every signature in an in-memory PDF with signUtil.VerifySignData and returns
        /// the JSON result of the last one checked. It stops at the first result whose errCode is
        /// not 0. It returns an empty string when there are no signatures. Only IOException is
        /// turned into the JSON error 999.
        /// </summary>
        public string verifyPdf(byte[] pdf)
        {
            string resMsg = "";
            PdfReader pdfReader = new PdfReader(new System.IO.MemoryStream(pdf));
            SignatureUtil signatureUtil = new SignatureUtil(new PdfDocument(pdfReader));
            IList<string> signedNames = signatureUtil.GetSignatureNames();
            List<PdfSignInfo> pdfSignInfos = new List<PdfSignInfo>();
            try
            {
                foreach (string signedName in signedNames)
                {
                    // originData is the content covered by the ByteRange. Unlike the other verify
                    // methods, the /Contents bytes are passed without CutTail.
                    byte[] originData = getOriginData(pdfReader, signatureUtil, signedName);
                    byte[] signData = getSignData(signatureUtil, signedName);
                    resMsg = signUtil.VerifySignData(originData, signData);
                    // The result string is parsed again as VerifySealResult only to read errCode.
                    // A non-zero code ends the loop, so later signatures are not checked.
                    if (JsonConvert.DeserializeObject<signUtil.VerifySealResult>(resMsg).errCode != 0)
                    {
                        break;
                    }
                }

                // resMsg holds the last result produced: the first failing one, or the result for
                // the final signature.
                return resMsg;
            }
            catch (IOException e)
            {
                signUtil.VerifySealResult verifyResult = new signUtil.VerifySealResult();
                verifyResult.errCode = 999;
                verifyResult.errMssage = "验证签名时发生异常!" + e.Message;
                return JsonConvert.SerializeObject(verifyResult);
            }
        }

        /// <summary>
        /// Verifies every signature in the PDF at the given path and returns one VerifyQZ result
        /// per signature, in the order GetSignatureNames yields them. On IOException it appends a
        /// JSON error with errCode 999 and sets code, DZQZPdfUtil.code and DZQZPdfUtil.msg. The
        /// same steps as verifyPdf(string, out int).
        /// </summary>
        public List<string> verifyPdfTmpEx(string pdf, out int code)
        {
            code = 0;
            string verifRes = "";
            List<string> resList = new List<string>();
            try
            {
                PdfReader pdfReader = null;
                PdfDocument pdfDoc = null;
                SignatureUtil signatureUtil = null;
                pdfReader = new PdfReader(pdf);
                pdfDoc = new PdfDocument(pdfReader);
                signatureUtil = new SignatureUtil(pdfDoc);
                IList<String> namesList = signatureUtil.GetSignatureNames();
                // algType is set again for each signature. Digest algorithm "SHA-1withRSA" or
                // encryption algorithm "RSA" gives 1. Anything else, or an exception while iText
                // reads the container, gives 2.
                int algType = 0;
                foreach (string signedName in namesList)
                {
                    try
                    {
                        PdfPKCS7 pkcs7 = signatureUtil.ReadSignatureData(signedName);
                        if (string.Compare(pkcs7.GetDigestAlgorithm(), "SHA-1withRSA") == 0)
                        {
                            algType = 1;
                        }
                        else if (string.Compare(pkcs7.GetEncryptionAlgorithm(), "RSA") == 0)
                        {
                            algType = 1;
                        }
                        else
                        {
                            algType = 2;
                        }
                    }
                    catch
                    {
                        algType = 2;
                    }
                    // originData is every file byte outside the /Contents value. The container
                    // bytes are trimmed of their zero padding before VerifyQZ sees them.
                    byte[] originData = getOriginData(pdfReader, signatureUtil, signedName);
                    byte[] signDataTmp = getSignData(signatureUtil, signedName);
                    byte[] signData = CutTail(signDataTmp);
                    verifRes = signUtil.VerifyQZ(originData, signData, algType);
                    resList.Add(verifRes);
                }
                pdfDoc.Close();
                pdfReader.Close();
                // code is 0 whenever no IOException occurred, even if individual results report
                // failed verification. Callers must inspect each string in the list.
                code = 0;
            }
            catch (IOException e)
            {
                // An IOException part-way through keeps the results already in the list and adds
                // the error JSON as the last entry.
                signUtil.VerifySealResult verifyResult = new signUtil.VerifySealResult();
                verifyResult.errCode = 999;
                verifyResult.errMssage = "发生IOException!" + e.Message;
                DZQZPdfUtil.code = 999;
                code = 999;
                DZQZPdfUtil.msg = "发生IOException!" + e.Message;
                resList.Add(JsonConvert.SerializeObject(verifyResult));
            }
            return resList;
        }

        /// <summary>
        /// Same steps as verifyPdfTmpEx, reading the PDF from a file path and returning one
        /// VerifyQZ string per signature.
        /// </summary>
        public List<string> verifyPdf(string pdf, out int code)
        {
            code = 0;
            string resMsg = "";
            List<string> resList = new List<string>();
            try
            {
                PdfReader pdfReader = null;
                PdfDocument pdfDoc = null;
                SignatureUtil signatureUtil = null;
                pdfReader = new PdfReader(pdf);
                pdfDoc = new PdfDocument(pdfReader);
                signatureUtil = new SignatureUtil(pdfDoc);
                IList<String> namesList = signatureUtil.GetSignatureNames();
                int algType = 0;
                foreach (string signedName in namesList)
                {
                    try
                    {
                        PdfPKCS7 pkcs7 = signatureUtil.ReadSignatureData(signedName);
                        if (string.Compare(pkcs7.GetDigestAlgorithm(), "SHA-1withRSA") == 0)
                        {
                            algType = 1;
                        }
                        else if (string.Compare(pkcs7.GetEncryptionAlgorithm(), "RSA") == 0)
                        {
                            algType = 1;
                        }
                        else
                        {
                            algType = 2;
                        }
                    }
                    catch
                    {
                        algType = 2;
                    }

                    byte[] originData = getOriginData(pdfReader, signatureUtil, signedName);
                    byte[] signDataTmp = getSignData(signatureUtil, signedName);
                    byte[] signData = CutTail(signDataTmp);
                    resMsg = signUtil.VerifyQZ(originData, signData, algType);
                    resList.Add(resMsg);
                }
                pdfDoc.Close();
                pdfReader.Close();
                code = 0;
            }
            catch (IOException e)
            {
                signUtil.VerifySealResult verifyResult = new signUtil.VerifySealResult();
                verifyResult.errCode = 999;
                verifyResult.errMssage = "发生IOException!" + e.Message;
                DZQZPdfUtil.code = 999;
                code = 999;
                DZQZPdfUtil.msg = "发生IOException!" + e.Message;
                resList.Add(JsonConvert.SerializeObject(verifyResult));
            }
            return resList;
        }

        /// <summary>
        /// Takes the PDF as a Base64 string and returns one GetSignNameInfo result per signature.
        /// Only IOException is caught here; a string that is not valid Base64 throws
        /// FormatException to the caller.
        /// </summary>
        public List<string> verifyPdfEx(string pdf, out int code)
        {
            List<string> resList = new List<string>();
            try
            {
                PdfReader pdfReader = new PdfReader(new System.IO.MemoryStream(Convert.FromBase64String(pdf)));
                PdfDocument pdfDoc = new PdfDocument(pdfReader);
                SignatureUtil signatureUtil = new SignatureUtil(pdfDoc);
                IList<String> namesList = signatureUtil.GetSignatureNames();
                foreach (string signedName in namesList)
                {
                    // The shared reader is passed in so that GetSignNameInfo can cut the byte
                    // ranges from the same file the names came from.
                    resList.Add(GetSignNameInfo(signedName, pdfReader, signatureUtil));
                }
                pdfDoc.Close();
                pdfReader.Close();
                code = 0;
            }
            catch (IOException e)
            {
                signUtil.VerifySealResult verifyResult = new signUtil.VerifySealResult();
                verifyResult.errCode = 999;
                verifyResult.errMssage = "发生IOException!" + e.Message;
                DZQZPdfUtil.code = 999;
                code = 999;
                DZQZPdfUtil.msg = "发生IOException!" + e.Message;
                resList.Add(JsonConvert.SerializeObject(verifyResult));
            }
            return resList;
        }

        /// <summary>
        /// Returns JSON for a PdfFileInfo holding the page count and, for each signature, its page,
        /// field rectangle and parsed verification result. The PDF is read from filePath when it is
        /// non-empty, and from the Base64 pdf otherwise. Failures return an empty string with code
        /// 60 or 999.
        /// </summary>
        public string GetPdfImageInfo(string pdf, out int code, string fileName = "", string filePath = "")
        {
            DZQZPdfUtil.log.Info("获取PDF中图片信息...");
            string resMsg = "";
            IList<String> signedNames = new List<string>();
            try
            {
                PdfReader pdfReader;
                // A non-empty filePath takes precedence, and pdf is then ignored.
                if (filePath.Length > 0)
                {
                    pdfReader = new PdfReader(filePath);
                }
                else
                {
                    pdfReader = new PdfReader(new System.IO.MemoryStream(Convert.FromBase64String(pdf)));
                }
                
                DZQZPdfUtil.log.Info("pdfReaderLen:" + pdfReader.GetFileLength().ToString());
                PdfDocument pdfDoc = new PdfDocument(pdfReader);
                SignatureUtil signatureUtil = new SignatureUtil(pdfDoc);
                signedNames = signatureUtil.GetSignatureNames();
                DZQZPdfUtil.log.Info("signedNames:" + signedNames);
                
                PdfFileInfo pdfFileInfo = new PdfFileInfo();
                List<SignatureInfo> signatureInfos = new List<SignatureInfo>();
                int totalSize = pdfDoc.GetNumberOfPages();
                DZQZPdfUtil.log.Info("totalSize:" + totalSize.ToString());
                foreach (string signedName in signedNames)
                {
                    PdfAcroForm acroForm = PdfAcroForm.GetAcroForm(pdfDoc, false);

                    // /Rect holds the two corners of the field box. For a field this class created
                    // at (100, 200) with a 60 x 30 box, it reads 100, 200, 160, 230.
                    iText.Kernel.Pdf.PdfArray pdfArray = (iText.Kernel.Pdf.PdfArray)acroForm.GetField(signedName).GetPdfObject().Get(iText.Kernel.Pdf.PdfName.Rect);
                    float x1 = pdfArray.GetAsNumber(0).FloatValue();
                    float y1 = pdfArray.GetAsNumber(1).FloatValue();
                    float x2 = pdfArray.GetAsNumber(2).FloatValue();
                    float y2 = pdfArray.GetAsNumber(3).FloatValue();
                    // The page is taken from the field's first widget. If it comes back null, the
                    // method closes everything and returns the empty resMsg with code 60,
                    // discarding entries already collected.
                    PdfPage pdfPage = acroForm.GetField(signedName).GetWidgets().First().GetPage();
                    if(pdfPage == null)
                    {
                        code = 60;
                        string msg = "acroForm.GetField(signedName).GetWidgets().First().GetPage()失败pdfPage=null";
                        DZQZPdfUtil.log.Error(msg);
                        pdfDoc.Close();
                        pdfReader.Close();
                        return resMsg;
                    }
                    // The page number is 1-based, matching the numbers used when placing seals.
                    int pageNum = pdfDoc.GetPageNumber(pdfPage);
                    string res = GetSignNameInfo(signedName, pdfReader, signatureUtil);
                    SignatureInfo signatureInfo = new SignatureInfo();
                    Position position = new Position();
                    signatureInfo.Page = pageNum;
                    signatureInfo.SignedName = signedName;
                    signatureInfo.Position = position;
                    // The VerifyQZ string from GetSignNameInfo is parsed into SignInfo, so its
                    // JSON shape must fit that type.
                    signatureInfo.SignInfo = JsonNewtonsoftUtil.FromJSON<signUtil.SignInfo>(res);
                    position.X1 = x1;
                    position.Y1 = y1;
                    position.X2 = x2;
                    position.Y2 = y2;
                    signatureInfos.Add(signatureInfo);
                }
                DZQZPdfUtil.log.Info("Close");
                pdfDoc.Close();
                pdfReader.Close();
                // Id is always "1", and TotalSize holds the page count, not a byte size.
                pdfFileInfo.Id = "1";
                pdfFileInfo.Name = fileName;
                pdfFileInfo.TotalSize = totalSize;
                pdfFileInfo.SignatureInfo = signatureInfos;
                resMsg = JsonConvert.SerializeObject(pdfFileInfo);
                code = 0;
                DZQZPdfUtil.log.Info("wancheng");
            }
            catch (IOException e)
            {
                // An IOException returns the empty resMsg with code 999, dropping any signatures
                // already read.
                string msg = "Exception:  " + e.Message;
                DZQZPdfUtil.log.Error(msg);
                code = 999;
            }
            return resMsg;
        }
        /// <summary>
        /// Chooses algType in the same way as the verify methods, verifies the byte-range content
        /// against the trimmed /Contents with VerifyQZ, and returns that string unchanged. A
        /// failure while reading the byte range surfaces as MyException from getOriginData.
        /// </summary>
        public string GetSignNameInfo(string signedName, PdfReader pdfReader, SignatureUtil signatureUtil)
        {

            int algType = 0;
            try
            {
                PdfPKCS7 pkcs7 = signatureUtil.ReadSignatureData(signedName);
                if (string.Compare(pkcs7.GetDigestAlgorithm(), "SHA-1withRSA") == 0)
                {
                    algType = 1;
                }
                else if (string.Compare(pkcs7.GetEncryptionAlgorithm(), "RSA") == 0)
                {
                    algType = 1;
                }
                else
                {
                    algType = 2;
                }
            }
            catch (Exception)
            {
                DZQZPdfUtil.log.Warn("解析RSA签名失败,判定为SM2签名");
                algType = 2;
            }
            byte[] originData = getOriginData(pdfReader, signatureUtil, signedName);
            byte[] signDataTmp = getSignData(signatureUtil, signedName);
            // Trimming is needed because /Contents is padded with zeros up to the reserved size,
            // while VerifyQZ expects the container bytes alone.
            byte[] signData = CutTail(signDataTmp);
            return signUtil.VerifyQZ(originData, signData, algType);
        }
        /// <summary>
        /// Returns a copy of byList without its trailing zero bytes. Trace for {1, 2, 0, 0}: the
        /// scan from the end skips both zeros, meets 2 at index 1, allocates 2 bytes and fills
        /// backwards to give {1, 2}. Zeros before the last non-zero byte are kept, so {1, 0, 2}
        /// comes back unchanged. An empty or all-zero array returns null.
        /// </summary>
        public byte[] CutTail(byte[] byList)
        {
            int i = 0;
            byte[] resByte = null;
            for (int j = byList.Length - 1; j >= 0; j--)
            {
                // i == 0 means no byte has been placed yet, but it is also true when the backward
                // fill reaches index 0. The first branch can therefore run again at j = 0; it
                // writes the same position, so the result does not change.
                if (byList[j] != 0 & i == 0)
                {
                    i = j;
                    if (resByte == null)
                    {
                        resByte = new byte[i + 1];
                    }
                    resByte[i] = byList[j];
                    i--;
                }
                else if(resByte != null)
                {
                    resByte[i] = byList[j];
                    i--;
                }
            }
            return resByte;
        }
        /// <summary>
        /// Returns the bytes of the /Contents string: the encoded signature container followed by
        /// the zero padding up to the reserved size.
        /// </summary>
        private byte[] getSignData(SignatureUtil signatureUtil, string signedName)
        {
            return signatureUtil.GetSignatureDictionary(signedName).GetAsString(PdfName.Contents).GetValueBytes();
        }

        /// <summary>
        /// Copies the parts of the file named by the signature's ByteRange into one array, which is
        /// everything except the /Contents value. A ByteRange of [0 1000 5000 2000] yields 1000 +
        /// 2000 = 3000 bytes. Any IOException is rethrown as MyException carrying its message.
        /// </summary>
        private byte[] getOriginData(PdfReader pdfReader, SignatureUtil signatureUtil, string signedName)
        {
            try
            {
                PdfArray byteRange = signatureUtil.GetSignature(signedName).GetByteRange();
                RandomAccessFileOrArray rafora = pdfReader.GetSafeFile();

                // The ranged source joins the listed ranges end to end, so the stream length is
                // the sum of the range lengths and reading it gives the signed content in file
                // order.
                Stream rg = new RASInputStream(new RandomAccessSourceFactory()
                       .CreateRanged(rafora.CreateSourceView(), byteRange.ToLongArray()));
                //给一个新的Byte去接他的值
                byte[] bytes = new byte[rg.Length];
                rg.Read(bytes, 0, bytes.Length);
                rg.Close();
                return bytes;
            }
            catch (IOException e)
            {
                throw new MyException("读取文件时发生错误！ " + e.Message);
            }
        }

        //删除签名域
        public Tuple<int, string> DeleteSeal(string pdf, string signatureName, string outFilePath, string filePath = "")
        {
            // Removes one named field and writes the document to outFilePath in append mode. It
            // returns (0, success) when the field was removed, and 888 when there is no form or no
            // such field. An IOException also returns 888 with the same "does not exist" text. The
            // output file is written even when nothing was removed.
            DZQZPdfUtil.log.Info("删除签名域...");
            DZQZPdfUtil.log.Info("signatureName:" + signatureName);
            try
            {
                PdfReader pdfReader;
                if (filePath.Length > 0)
                {
                    pdfReader = new PdfReader(filePath);
                }
                else
                {
                    pdfReader = new PdfReader(new System.IO.MemoryStream(Convert.FromBase64String(pdf)));
                }
                
                // Append mode keeps the original bytes, so the earlier revision still contains the
                // signature. Only the form in the new revision drops the field.
                PdfDocument pdfDoc = new PdfDocument(pdfReader, new PdfWriter(outFilePath), new StampingProperties().UseAppendMode());
                PdfAcroForm acroForm = PdfAcroForm.GetAcroForm(pdfDoc, false);
                Tuple<int, string> result;
                // GetAcroForm with false does not create a form, so a document without one returns
                // null here and is reported as 888.
                if (acroForm != null && acroForm.RemoveField(signatureName) == true)
                {
                    DZQZPdfUtil.log.Info("删除签名域成功");
                    result = Tuple.Create<int, string>(0, "删除签名域成功");
                }
                else
                {
                    DZQZPdfUtil.log.Error("删除签名域失败，签名域不存在");
                    result = Tuple.Create<int, string>(888, "删除签名域失败，签名域不存在");
                }

                pdfDoc.Close();
                pdfReader.Close();
                return result;
            }
            catch (IOException e)
            {
                string msg = "Exception:  " + e.Message;
                DZQZPdfUtil.log.Error(msg);
                return Tuple.Create<int, string>(888, "删除签名域失败，签名域不存在");
            }
        }
        //删除签名域 多个签名域
        public Tuple<int, string> DeleteSeal(string pdf, List<string> signatureName, string outFilePath, string filePath = "")
        {
            // Removes several named fields in list order and stops at the first name that is
            // missing, returning 888. Fields removed before that point stay removed in the written
            // output. An empty list leaves the initial (1, "未发现签名") result.
            DZQZPdfUtil.log.Info("删除签名域...");
            DZQZPdfUtil.log.Info("signatureName:" + signatureName);
            try
            {
                PdfReader pdfReader;
                if (filePath.Length > 0)
                {
                    pdfReader = new PdfReader(filePath);
                }
                else
                {
                    pdfReader = new PdfReader(new System.IO.MemoryStream(Convert.FromBase64String(pdf)));
                }
                
                PdfDocument pdfDoc = new PdfDocument(pdfReader, new PdfWriter(outFilePath), new StampingProperties().UseAppendMode());
                PdfAcroForm acroForm = PdfAcroForm.GetAcroForm(pdfDoc, false);
                Tuple<int, string> result = Tuple.Create<int, string>(1, "未发现签名");
                // result always reflects the last name handled: 0 only if every name in the list
                // was found and removed.
                for (int i = 0; i < signatureName.Count; i++)
                {
                    if (acroForm != null && acroForm.RemoveField(signatureName[i]) == true)
                    {
                        DZQZPdfUtil.log.Info("删除签名域成功");
                        result = Tuple.Create<int, string>(0, "删除签名域成功");
                    }
                    else
                    {
                        DZQZPdfUtil.log.Error("删除签名域失败，签名域不存在");
                        result = Tuple.Create<int, string>(888, "删除签名于失败，签名域不存在");
                        break;
                    }
                }
                pdfDoc.Close();
                pdfReader.Close();
                return result;
            }
            catch (IOException e)
            {
                string msg = "Exception:  " + e.Message;
                DZQZPdfUtil.log.Error(msg);
                return Tuple.Create<int, string>(888, "删除签名域失败，签名域不存在");
            }
        }
        /// <summary>
        /// Checks one signature: its structure must parse, its seal must still be within its
        /// validity period, and the SM2/SM3 signature over the seal structure must verify. The
        /// signing certificate must then pass the configured certificate chains and be found in
        /// jatt. Returns (true, "") only if every step passes; otherwise it returns (false,
        /// message), and file or configuration errors throw.
        /// </summary>
        public Tuple<bool, string> verifySeal(string signedName, PdfReader pdfReader, SignatureUtil signatureUtil)
        {
            try
            {
                // This call only produces a warning log when iText cannot read the container as
                // PKCS#7. The check continues either way.
                signatureUtil.ReadSignatureData(signedName);
            }
            catch (Exception)
            {
                DZQZPdfUtil.log.Warn("解析RSA签名失败,判定为SM2签名");
            }
            getOriginData(pdfReader, signatureUtil, signedName);
            byte[] signDataTmp = getSignData(signatureUtil, signedName);
            byte[] signData = CutTail(signDataTmp);
            // The trimmed signature bytes are written to "qzStruct", a relative path resolved
            // against the process's current directory. Truncate is used for an existing file so
            // that a shorter signature leaves no stale tail.
            string tmpQzFileName = "qzStruct";
            FileStream tmpFs = null;

            {
                if (File.Exists(tmpQzFileName))
                {
                    tmpFs = new FileStream(tmpQzFileName, FileMode.Truncate, FileAccess.ReadWrite);
                }
                else
                {
                    tmpFs = new FileStream(tmpQzFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                }
                tmpFs.Write(signData, 0, signData.Length);
                tmpFs.Close();
            }
            DZQZPdfUtil.log.Info("SM2标准验签...");

            StringBuilder resMsg = new StringBuilder("");

            // Each buffer length is passed by ref: it goes in as the capacity and, as the later
            // Take(len) calls rely on, comes back as the used length.
            int parseVersion = 3355428;
            int parseFlag = 0;
            byte[] selfCert = new byte[MAX_BUF];
            int selfCertLen = MAX_BUF;
            byte[] timeStamp = new byte[8192];
            int timeStampLen = 8192;
            int nVersion = 4;
            byte[] esealData = new byte[SaveValue.SEAL_LEN];
            int esealDataLen = SaveValue.SEAL_LEN;
            byte[] jqzfb = new byte[32];
            int jqzfbLen = 32;
            byte[] dataHash = new byte[64];
            int dataHashLen = 64;
            byte[] propertyInfo = new byte[512];
            int propertyInfoLen = 512;
            byte[] extDatas = new byte[MAX_BUF];
            int extDatasLen = MAX_BUF;

            DZQZPdfUtil.log.Info("开始解析电子签章...");
            // QzParse splits the signature into its parts. The seal data and jqzfb filled here
            // feed the structure parse and the date checks below. A non-zero return stops the
            // check with "解析签章结构体错误".
            int jRet = DZQZCltUtil.QzParse(signData, signData.Length, ref parseVersion, ref parseFlag, selfCert, ref selfCertLen, timeStamp, ref timeStampLen, ref nVersion, esealData, ref esealDataLen, jqzfb, ref jqzfbLen, dataHash, ref dataHashLen, propertyInfo, ref propertyInfoLen, extDatas, ref extDatasLen);
            if (jRet != 0)
            {
                return new Tuple<bool, string>(false, "解析签章结构体错误");
            }
            DZQZPdfUtil.log.Info("结束解析电子签章...");

            int cipherChoice = 0;
            int formatChoice = 0;
            byte[] rootCert = new byte[MAX_BUF];
            int rootCertLen = MAX_BUF;
            byte[] headIdbuf = new byte[32];
            int headIdLen = 32;
            int headVersion = 0;
            byte[] headVidbuf = new byte[512];
            int headVidLen = 512;
            byte[] sealIDbuf = new byte[32];
            int sealIDbufLen = 32;
            int proType = 4096;
            byte[] pro_namebuf = new byte[512];
            int pro_nameLen = 512;
            int pro_certListType = 4096;
            byte[] jatt = new byte[16384];
            int jattLen = 16384;
            byte[] createDatebuf = new byte[32];
            int createDateLen = 32;
            byte[] validStartbuf = new byte[32];
            int validStartLen = 32;
            byte[] jtyxq = new byte[32];
            int jtyxqLen = 32;
            byte[] picTypebuf = new byte[32];
            int picTypeLen = 32;
            byte[] jimg = new byte[32768];
            int jimgLen = 32768;
            int picWidth = 512;
            int picHeight = 512;
            byte[] smuInfobuf = new byte[512];
            int smuInfoLen = 512;
            int smuInfoFF = 32;
            byte[] minorityNamebuf = new byte[512];
            int minorityNameLen = 512;
            int minorityNameFF = 32;
            byte[] englishNamebuf = new byte[512];
            int englishNameLen = 512;
            int englishNameFF = 32;

            DZQZPdfUtil.log.Info("开始验证电子签章结构体...");
            // The first yzParseEx parses the seal data from QzParse. jtyxq and jatt, both used
            // later, are filled here.
            jRet = DZQZCltUtil.yzParseEx(1, esealData, esealDataLen, ref cipherChoice, ref formatChoice, rootCert, ref rootCertLen, headIdbuf, ref headIdLen, ref headVersion, headVidbuf, ref headVidLen, sealIDbuf, ref sealIDbufLen, ref proType, pro_namebuf, ref pro_nameLen, ref pro_certListType, jatt, ref jattLen, createDatebuf, ref createDateLen, validStartbuf, ref validStartLen, jtyxq, ref jtyxqLen, picTypebuf, ref picTypeLen, jimg, ref jimgLen, ref picWidth, ref picHeight, smuInfobuf, ref smuInfoLen, ref smuInfoFF, minorityNamebuf, ref minorityNameLen, ref minorityNameFF, englishNamebuf, ref englishNameLen, ref englishNameFF);
            if (jRet != 0)
            {
                return new Tuple<bool, string>(false, "电子印章结构错误");
            }
            else
            {
                DZQZPdfUtil.log.Info("结束验证电子签章结构体...");
                // Only the reported lengths are decoded, with the system default encoding, so
                // unused buffer space does not reach the date parsing.
                string tyxq = Encoding.Default.GetString(jtyxq.Take(jtyxqLen).ToArray());
                string qzfb = Encoding.Default.GetString(jqzfb.Take(jqzfbLen).ToArray());

                // The "u" format puts a Z after local time. Removing it lets DateTime.Parse read
                // the value back as local time, truncated to whole seconds.
                string now = DateTime.Now.ToString("u").Replace("Z", "");
                DateTime tyxqDt;
                // A value without a dash is read with the exact 14-digit pattern "yyyyMMddHHmmss";
                // any other form goes through DateTime.Parse. An unparseable value throws out of
                // the method.
                if (!tyxq.Contains("-"))
                {
                    tyxqDt = DateTime.ParseExact(tyxq, "yyyyMMddHHmmss", System.Globalization.CultureInfo.CurrentCulture);
                }
                else
                {
                     tyxqDt = DateTime.Parse(tyxq);
                }
                // If both the current time and the signing time are after the end date, the seal
                // is expired and was invalid when used. If only the current time is after it, the
                // seal was valid when signed but has expired since. Both cases reject; the check
                // continues only while the current time is on or before the end date.
                if (DateTime.Parse(now) > tyxqDt && DateTime.Parse(qzfb) > tyxqDt)
                {
                    DZQZPdfUtil.log.Warn("印章已失效,且为非法签章！[ " + jRet.ToString() + " ]");
                    return new Tuple<bool, string>(false, "印章已失效,且为非法签章！");
                }
                if (DateTime.Parse(now) > tyxqDt && DateTime.Parse(qzfb) <= tyxqDt)
                {
                    DZQZPdfUtil.log.Warn("印章已失效,但是签章时未失效！[ " + jRet.ToString() + " ]");
                    return new Tuple<bool, string>(false, "印章已失效,但是签章时未失效");
                }

                // 生成一个结构体缓冲区
                int jSealStruLen = signData.Length + 1024 + 10240;
                byte[] jSealStru = new byte[jSealStruLen];

                // 根据具体证书，预申请 结构体缓冲区、编码证书缓冲区空间
                // 如果 申请空间不足或无法准确申请，返回的jSealStruLen，为实际需要的长度
                // 可分别判断缓冲区是否足够，如不够，则申请足够空间，然后重新执行接口
                byte[] jSignCert = new byte[MAX_BUF];
                int jSignCertLen = MAX_BUF;
                byte[] jSignAlg = new byte[32];
                int jSignAlgLen = 32;
                byte[] jSignData = new byte[20480];
                int jSignDataLen = 20480;
                byte[] jTimeStamp = new byte[32];
                int jTimeStampLen = 32;
                int jFormatChoice = 0;
                DZQZPdfUtil.log.Info("开始拆分签章结构体...");
                // QzSplit separates the signed seal structure, signing certificate, algorithm and
                // signature value. They feed the offline verification and the chain check below.
                jRet = DZQZCltUtil.QzSplit(signData, signData.Length, jSealStru, ref jSealStruLen, jSignCert, ref jSignCertLen, jSignAlg, ref jSignAlgLen, jSignData, ref jSignDataLen, jTimeStamp, ref jTimeStampLen, ref jFormatChoice);
                if (jRet != 0)
                {
                    DZQZPdfUtil.log.Error("签章结构体错误！[ " + jRet.ToString() + " ]");
                    return new Tuple<bool, string>(false, "签章结构体错误");
                }
                DZQZPdfUtil.log.Info("开始拆分签章结构体...");
                // CertNum is the number of caroot{i}.cer and root{i}.cer pairs to try. A
                // non-numeric value makes Convert.ToInt32 throw.
                int certNum = Convert.ToInt32(ReadConf.GetConfig("CertNum"));
                DZQZPdfUtil.log.Info("certNum:" + certNum.ToString());
                // The certificate folder is resolved from the application base directory, not the
                // current directory used for "qzStruct" above.
                string caRootCertPath = AppDomain.CurrentDomain.BaseDirectory + @"DZQZCert\";
                DZQZPdfUtil.log.Info("开始SM2离线验签...");
                // The signature over the seal structure is verified with the extracted certificate
                // before any chain check, so a bad signature is rejected without reading the
                // certificate files.
                jRet = DZQZ.CryptBase.CryptoUtils.Crypt_SoftVerifySign(jSealStru, jSealStruLen, CryptoUtils.CRYPT_ALGID_SM2_SM3, 32, jSignData, jSignDataLen, jSignCert, jSignCertLen);
                if (jRet != 0)
                {
                    DZQZPdfUtil.log.Error("验证签章结构体签名错误！ [ " + jRet.ToString() + " ]" + resMsg);
                    return new Tuple<bool, string>(false, "验证签章结构体签名错误");
                }
                DZQZPdfUtil.log.Info("SM2离线验签成功...");

                {
                    DZQZPdfUtil.log.Info("验证证书链...");
                    // The pairs are tried in order: both certificates are added, then the signing
                    // certificate is checked. A failed check moves on to the next pair, a failure
                    // on the last pair returns false, and the first success leaves the loop. With
                    // certNum 0 the loop does nothing and the permission check follows.
                    for (int i = 1; i <= certNum; i++)
                    {
                        string caRootCertPathtmp = caRootCertPath + "caroot" + i.ToString() + ".cer";
                        DZQZPdfUtil.log.Info("caRootCertPath: " + caRootCertPathtmp);
                        FileStream caRootCertFs = new FileStream(caRootCertPathtmp, FileMode.Open, FileAccess.Read);
                        byte[] caRootCertBytes = new byte[caRootCertFs.Length];
                        int caRootCertBytesLen = Convert.ToInt32(caRootCertFs.Length);
                        caRootCertFs.Read(caRootCertBytes, 0, caRootCertBytesLen);
                        caRootCertFs.Close();

                        string rootCertPath = caRootCertPath + "root" + i.ToString() + ".cer";
                        DZQZPdfUtil.log.Info("rootCertPath: " + rootCertPath);
                        FileStream rootCertFs = new FileStream(rootCertPath, FileMode.Open, FileAccess.Read);
                        byte[] rootCertBytes = new byte[rootCertFs.Length];
                        int rootCertBytesLen = Convert.ToInt32(rootCertFs.Length);
                        rootCertFs.Read(rootCertBytes, 0, rootCertBytesLen);
                        rootCertFs.Close();

                        // A failure to add either certificate returns at once, without trying
                        // later pairs.
                        jRet = DZQZ.CryptBase.CryptoUtils.Crypt_AddRootCert(caRootCertBytes, caRootCertBytesLen);
                        if (jRet != 0)
                        {
                            DZQZPdfUtil.log.Error("添加证书链失败 [ " + jRet.ToString() + " ]" + resMsg);
                            return new Tuple<bool, string>(false, "验证签名失败");
                        }

                        jRet = DZQZ.CryptBase.CryptoUtils.Crypt_AddRootCert(rootCertBytes, rootCertBytesLen);
                        if (jRet != 0)
                        {
                            DZQZPdfUtil.log.Error("添加证书链失败 [ " + jRet.ToString() + " ]" + resMsg);
                            return new Tuple<bool, string>(false, "验证签名失败");
                        }
                        // A validity failure with pairs still left only logs and continues with
                        // the next pair's certificates.
                        jRet = DZQZ.CryptBase.CryptoUtils.Crypt_VerifyCertValidityEx(jSignCert, jSignCertLen, 3);
                        if (jRet != 0)
                        {
                            DZQZPdfUtil.log.Error("添加证书链失败 [ " + jRet.ToString() + " ]" + resMsg);
                            if (i < certNum)
                            {
                                continue;
                            }
                            return new Tuple<bool, string>(false, "验证签名失败");
                        }
                        DZQZPdfUtil.log.Info("验证签章成功");
                        break;
                    }
                    
                    // att is the hex of jatt as the first yzParseEx left it. The Base64 comparison
                    // below uses the buffers as the second call leaves them.
                    string att = StringUtil.ByteToHexStr(jatt, jattLen);
                    string jSignCertstr = StringUtil.ByteToHexStr(jSignCert, jSignCertLen);

                    DZQZPdfUtil.log.Info("开始验证电子签章结构体...");
                    // yzParseEx runs again on the same seal data and refills its output buffers,
                    // including jatt and jattLen, before the comparison.
                    jRet = DZQZCltUtil.yzParseEx(1, esealData, esealDataLen, ref cipherChoice, ref formatChoice, rootCert, ref rootCertLen, headIdbuf, ref headIdLen, ref headVersion, headVidbuf, ref headVidLen, sealIDbuf, ref sealIDbufLen, ref proType, pro_namebuf, ref pro_nameLen, ref pro_certListType, jatt, ref jattLen, createDatebuf, ref createDateLen, validStartbuf, ref validStartLen, jtyxq, ref jtyxqLen, picTypebuf, ref picTypeLen, jimg, ref jimgLen, ref picWidth, ref picHeight, smuInfobuf, ref smuInfoLen, ref smuInfoFF, minorityNamebuf, ref minorityNameLen, ref minorityNameFF, englishNamebuf, ref englishNameLen, ref englishNameFF);
                    // Accepted when jatt's bytes equal the signing certificate exactly, or when
                    // jatt's hex text contains the certificate's hex. Otherwise the user is
                    // reported as not allowed to revoke the seal.
                    if(String.Compare(Convert.ToBase64String(jatt.Take(jattLen).ToArray()), Convert.ToBase64String(jSignCert.Take(jSignCertLen).ToArray()), false) == 0  || att.Contains(jSignCertstr))
                    {

                    }
                    else
                    {
                        DZQZPdfUtil.log.Error("签章有问题，该用户无权撤章");
                        return new Tuple<bool, string>(false, "签章有问题，该用户无权撤章");
                    }
                    return new Tuple<bool, string>(true, "");
                }
            }
        }


        //获取pdf关键字位置信息
        public List<TextLocal> getKeyWord(byte[] signFile, string keyWord, out string resMsg)
        {
            // Finds every literal occurrence of keyWord on every page. Each match is returned as
            // the lower-left corner of its text rectangle plus its page number. No matches return
            // null with resMsg set; exceptions return null with DZQZPdfUtil.code -1.
            List<TextLocal> textLocalList = new List<TextLocal>();
            DZQZPdfUtil.log.Info("开始获取pdf关键字位置信息...");
            try
            {
                PdfDocument pdfDocQ = new PdfDocument(new PdfReader(new System.IO.MemoryStream(signFile)));
                PdfDocumentContentParser parser = new PdfDocumentContentParser(pdfDocQ);
                //遍历PDF文件页面
                int page_count = pdfDocQ.GetNumberOfPages();
                // Pages are numbered from 1, and the page index is stored with each match so that
                // callers can place a seal on the same page.
                for (int i = 1; i <= page_count; i++)
                {
                    // Escaping makes characters such as "." or "(" match literally. A fresh
                    // strategy per page ties each location to the page it was found on.
                    RegexBasedLocationExtractionStrategy regStrategy = new RegexBasedLocationExtractionStrategy(System.Text.RegularExpressions.Regex.Escape(keyWord));
                    parser.ProcessContent(i, regStrategy);
                    foreach (IPdfTextLocation loc in regStrategy.GetResultantLocations())
                    {
                        Rectangle rect = loc.GetRectangle();
                        float key_x = rect.GetX();
                        float key_y = rect.GetY();
                        // Only the lower-left corner of the match rectangle is kept. Its width and
                        // height are dropped.
                        TextLocal textLocal = new TextLocal(key_x, key_y, i);
                        textLocalList.Add(textLocal);
                    }
                }
                // No matches return null with a message but leave DZQZPdfUtil.code unchanged. Only
                // the success path sets it to 0.
                if(textLocalList.Count == 0)
                {
                    resMsg = "坐标信息为空";
                    DZQZPdfUtil.log.Error(resMsg);
                    return null;
                }
            }
            catch (IOException ex)
            {
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                DZQZPdfUtil.code = -1;
                return null;
            }
            catch (MyException ex)
            {
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                DZQZPdfUtil.code = -1;
                return null;
            }
            catch (System.Exception ex)
            {
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                DZQZPdfUtil.code = -1;
                return null;
            }
            resMsg = "获取pdf关键字位置信息成功";
            DZQZPdfUtil.code = 0;
            DZQZPdfUtil.log.Info("结束获取pdf关键字位置信息...");
            return textLocalList;
        }

        //获取PDF页码
        public int GetPdfPageNumber(byte[] pdfFile, out string resMsg)
        {
            // Returns the page count of an in-memory PDF. Any exception, such as bytes that are
            // not a PDF, gives -1, sets DZQZPdfUtil.code to -1 and puts the message in resMsg.
            DZQZPdfUtil.log.Info("开始获取PDF页码...");
            int pageNum = -1;
            try
            {
                // The document is opened read-only, only to count its pages.
                PdfDocument pdfDocQ = new PdfDocument(new PdfReader(new System.IO.MemoryStream(pdfFile)));
                pageNum = pdfDocQ.GetNumberOfPages();
            }
            catch (System.Exception ex)
            {
                resMsg = "Exception:  " + ex.Message;
                DZQZPdfUtil.log.Error(resMsg);
                DZQZPdfUtil.code = -1;
                return -1;
            }
            resMsg = "获取页码成功";
            DZQZPdfUtil.log.Info("结束获取PDF页码...");
            return pageNum;
        }
    }
}
