/*
 * Signs data with a key held on a cryptographic device, verifies electronic seal signatures in two
 * formats, and extracts seal pictures, returning verification outcomes as JSON-serialized
 * VerifySealResult objects. signData and the parameterless getSealImg open the device named by the
 * SaveValue settings, log in, use it and close it. getSealImgs decodes a JSON seal list and passes
 * the seal bytes to the getSealImg overload that parses a seal structure. VerifyQZ sends flag 1 to
 * VerifySignData and otherwise parses, splits, verifies and hash-checks the seal signature itself.
 * signData and both getSealImg overloads report failure by returning null after writing the static
 * errcode and errmsg, which all callers share.
 */
using Org.BouncyCastle.Crypto.Digests;
using DZQZ.CryptBase;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DZQZ.SignBase
{
    /// <summary>
    /// Every member is static, so the only state lives in errcode and errmsg and in the SaveValue
    /// settings these methods read and write.
    /// </summary>
    public static class signUtil
    {
        /// <summary>
        /// Holds the code of the most recent failure in signData or either getSealImg overload.
        /// Nothing resets it on success, so it only means something right after one of those
        /// methods has returned null. Being static, it is shared by calls on every thread.
        /// </summary>
        public static int errcode;
        /// <summary>
        /// Message paired with errcode: a fixed prefix plus, where a device-library code was
        /// available, the text Crypt_GetErrorMsg produced for it.
        /// </summary>
        public static string errmsg;
        /// <summary>
        /// Result that both verify methods fill and return as a JSON string. With no JsonProperty
        /// attributes, the JSON keys are the property names as written, such as errCode and
        /// errMssage. Both methods first set errCode to 0 and the certificate, date and name
        /// strings to empty, so those keys serialize as empty strings unless a later step fills
        /// them. Properties not pre-set, such as pro_name, stay null until VerifyQZ fills them.
        /// </summary>
        public class VerifySealResult
        {
            /// <summary>
            /// Base64 of the seal-maker certificate that yzParseEx returned in nTempBuff; only
            /// VerifyQZ fills it.
            /// </summary>
            public string sealMakeCert { get; set; }
            /// <summary>
            /// Base64 of the user certificate parsed out of the seal; the VerifyQZ authorization
            /// check requires the signer certificate to appear inside it.
            /// </summary>
            public string sealUserCert { get; set; }
            /// <summary>
            /// Base64 of the signer certificate that QzSplit separated from the signature structure
            /// in VerifyQZ.
            /// </summary>
            public string sealQzCert { get; set; }
            /// <summary>
            /// Zero when verification passed. Otherwise it holds a device-library return code or
            /// one of the fixed codes VerifyQZ assigns: 0x1001, 0x1005 or 0x1006.
            /// </summary>
            public int errCode { get; set; }
            public string errMssage { get; set; }   // 文档自签章来是否修改
            public string resultStr { get; set; }   // 有效签章？印章证书有效性
            /// <summary>
            /// VerifySignData stores bDate and eDate reformatted with dashes. VerifyQZ stores the
            /// decoded seal strings unchanged, and only VerifyQZ sets qzDate, from the signing time
            /// in the structure.
            /// </summary>
            public string bDate { get; set; }
            public string eDate { get; set; }
            public string qzDate { get; set; }
            /// <summary>
            /// In VerifySignData, zName and uName are two fields of the one certificate the
            /// verification returned. In VerifyQZ, zName, uName and qzName each come from a
            /// different certificate, read with the same field choice.
            /// </summary>
            public string zName { get; set; }
            public string uName { get; set; }
            public string qzName { get; set; }
            /// <summary>
            /// VerifyQZ copies the first ref output of yzParseEx (nTempBuffLen) into this.
            /// </summary>
            public int cipher_choice { get; set; }
            public string pro_name { get; set; }
            public string singerId { get; set; }
            public string singerVersion { get; set; }
            public string sealIdent { get; set; }
            public string ManufacturerIdent { get; set; }
            public string singerName { get; set; }
            public string sealMakeTime { get; set; }
            public string serialNumber { get; set; }
            /// <summary>
            /// Timestamp bytes from QzParse, decoded with Encoding.Default; stays null when that
            /// decoding throws.
            /// </summary>
            public string out_timeStample { get; set; }
        }

        /// <summary>
        /// Four string fields without JSON attributes, so their JSON keys match the property names.
        /// </summary>
        public class QzListClass
        {
            public string yz { get; set; }
            public string pageNum { get; set; }
            public string x { get; set; }
            public string y { get; set; }
        }

        /// <summary>
        /// Four float coordinates. Each is exposed through a property mapped to a lowercase JSON
        /// key, so x1 in JSON sets X1.
        /// </summary>
        public class Position
        {
            private float x1;
            private float y1;
            private float x2;
            private float y2;

            [JsonProperty("x1")]
            public float X1
            {
                get { return x1; }
                set { x1 = value; }
            }

            [JsonProperty("y1")]
            public float Y1
            {
                get { return y1; }
                set { y1 = value; }
            }

            [JsonProperty("x2")]
            public float X2
            {
                get { return x2; }
                set { x2 = value; }
            }

            [JsonProperty("y2")]
            public float Y2
            {
                get { return y2; }
                set { y2 = value; }
            }
        }

        /// <summary>
        /// JSON shape for one signature's details. It mirrors VerifySealResult, but the first
        /// twelve values sit in private fields behind PascalCase properties with camelCase JSON
        /// keys, and ErrCode is a string here where VerifySealResult uses int.
        /// </summary>
        public class SignInfo
        {
            private string sealMakeCert;
            private string sealUserCert;
            private string sealQzCert;
            private string errCode;
            private string errMssage;     // 文档自签章来是否修改
            private string resultStr;     // 有效签章？印章证书有效性
            private string bDate;
            private string eDate;
            private string qzDate;
            private string zName;
            private string uName;
            private string qzName;

            [JsonProperty("cipher_choice")]
            public int cipher_choice { get; set; }
            [JsonProperty("pro_name")]
            public string pro_name { get; set; }
            [JsonProperty("singerId")]
            public string singerId { get; set; }
            [JsonProperty("singerVersion")]
            public string singerVersion { get; set; }
            [JsonProperty("sealIdent")]
            public string sealIdent { get; set; }
            [JsonProperty("ManufacturerIdent")]
            public string ManufacturerIdent { get; set; }
            [JsonProperty("singerName")]
            public string singerName { get; set; }
            [JsonProperty("sealMakeTime")]
            public string sealMakeTime { get; set; }
            [JsonProperty("serialNumber")]
            public string serialNumber { get; set; }
            [JsonProperty("out_timeStample")]
            public string out_timeStample { get; set; }

            [JsonProperty("sealMakeCert")]
            public string SealMakeCert
            {
                get { return sealMakeCert; }
                set { sealMakeCert = value; }
            }

            [JsonProperty("sealUserCert")]
            public string SealUserCert
            {
                get { return sealUserCert; }
                set { sealUserCert = value; }
            }

            [JsonProperty("sealQzCert")]
            public string SealQzCert
            {
                get { return sealQzCert; }
                set { sealQzCert = value; }
            }

            /// <summary>
            /// Serialized under errCode as text, while VerifySealResult writes the same key as a
            /// number.
            /// </summary>
            [JsonProperty("errCode")]
            public string ErrCode
            {
                get { return errCode; }
                set { errCode = value; }
            }

            [JsonProperty("errMssage")]
            public string ErrMssage
            {
                get { return errMssage; }
                set { errMssage = value; }
            }

            [JsonProperty("resultStr")]
            public string ResultStr
            {
                get { return resultStr; }
                set { resultStr = value; }
            }

            [JsonProperty("bDate")]
            public string BDate
            {
                get { return bDate; }
                set { bDate = value; }
            }

            [JsonProperty("eDate")]
            public string EDate
            {
                get { return eDate; }
                set { eDate = value; }
            }

            [JsonProperty("qzDate")]
            public string QzDate
            {
                get { return qzDate; }
                set { qzDate = value; }
            }

            [JsonProperty("zName")]
            public string ZName
            {
                get { return zName; }
                set { zName = value; }
            }

            [JsonProperty("uName")]
            public string UName
            {
                get { return uName; }
                set { uName = value; }
            }

            [JsonProperty("qzName")]
            public string QzName
            {
                get { return qzName; }
                set { qzName = value; }
            }
        }

        /// <summary>
        /// One signature entry: page number, Position box, signed name and nested SignInfo, each
        /// under the JSON key in its attribute.
        /// </summary>
        public class SignatureInfo
        {
            private int page;
            private Position position;
            private string signedName;
            private SignInfo signInfo;
            [JsonProperty("page")]
            public int Page
            {
                get { return page; }
                set { page = value; }
            }

            [JsonProperty("position")]
            public Position Position
            {
                get { return position; }
                set { position = value; }
            }

            [JsonProperty("signedName")]
            public string SignedName
            {
                get { return signedName; }
                set { signedName = value; }
            }

            [JsonProperty("signInfo")]
            public SignInfo SignInfo
            {
                get { return signInfo; }
                set { signInfo = value; }
            }
        }

        /// <summary>
        /// Describes a file by id, name and totalSize, with its SignatureInfo list. The list stays
        /// null until it is assigned or deserialized from a signatureInfo key.
        /// </summary>
        public class PdfFileInfo
        {
            private string id;
            private string name;
            private int totalSize;
            private List<SignatureInfo> signatureInfo;
            [JsonProperty("id")]
            public string Id
            {
                get { return id; }
                set { id = value; }
            }

            [JsonProperty("name")]
            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            [JsonProperty("totalSize")]
            public int TotalSize
            {
                get { return totalSize; }
                set { totalSize = value; }
            }

            [JsonProperty("signatureInfo")]
            public List<SignatureInfo> SignatureInfo
            {
                get { return signatureInfo; }
                set { signatureInfo = value; }
            }
        }
         
        /// <summary>
        /// Position given as strings. Without JsonProperty attributes, Newtonsoft binds the JSON
        /// keys to X, Y and PageNum by property name, ignoring case when deserializing.
        /// </summary>
        public class PostionClass
        {
            private string x;
            private string y;
            private string pageNum;
            public string X  
            {
                get { return x; }
                set { x = value; }
            }
            public string Y
            {
                get { return y; }
                set { y = value; }
            }
            public string PageNum
            {
                get { return pageNum; }
                set { pageNum = value; }
            }
        }

        /// <summary>
        /// Shape that getSealImgs deserializes from its qzList argument. seal carries Base64
        /// seal-structure bytes, and the list binds only to the JSON key postion, exactly as
        /// spelled in the attribute.
        /// </summary>
        public class QzListClassEx
        {
            private string seal;
            private List<PostionClass> postionList;
            [JsonProperty("seal")]
            public string Seal
            {
                get { return seal; }
                set { seal = value; }
            }

            [JsonProperty("postion")]
            public List<PostionClass> PostionList
            {
                get { return postionList; }
                set { postionList = value; }
            }
        }

        /// <summary>
        /// Base size in bytes for device and parser buffers. Larger buffers are multiples of it,
        /// e.g. MAX_BUF * 8 = 32768 bytes for seal pictures and MAX_BUF * 20 = 81920 for the split
        /// seal file.
        /// </summary>
        public const int MAX_BUF = 4096;
        /// <summary>
        /// Signs srcData with SM2/SM3 and the signature key on the device selected by
        /// SaveValue.container, provider and dwProvType. It returns the signature trimmed to its
        /// real length, or null with errcode and errmsg set. The steps must run in this order:
        /// open, log in with password, read a certificate, sign. Each failure returns at once, and
        /// the finally block closes the handle on every exit, including those returns and any
        /// exception.
        /// </summary>
        public static byte[] signData(byte[] srcData, string password)
        {
            // outsignDataLen enters as this buffer's capacity; after Crypt_Sign the code treats it
            // as the number of signature bytes written.
            byte[] outsignData = new byte[MAX_BUF];
            int outsignDataLen = MAX_BUF;
            int certBuffLen = MAX_BUF;
            byte[] pbCert = new byte[MAX_BUF];
            // Initial handle value. Crypt_OpenDevice receives it by ref, and the value it leaves
            // is the one Login, ReadCert, Sign and CloseDevice use.
            IntPtr hDev = new IntPtr(1024);
            string szCommParam = SaveValue.container;
            // 256-character buffer reused for Crypt_GetErrorMsg text; iErrMsgMaxLen is set to 256
            // before each lookup to match this capacity.
            var szErrMsg = new StringBuilder("", 256);
            int iRetCode = 0;
            int iErrMsgMaxLen = 0;
            string szProvider = SaveValue.provider;
            uint dwProvType = SaveValue.dwProvType;
            uint dwFlags = 0x00000000;

            try
            {
                DZQZPdfUtil.log.Info("开始打开设备...");
                DZQZPdfUtil.log.Info("container:" + szCommParam);
                DZQZPdfUtil.log.Info("provider:" + szProvider);
                DZQZPdfUtil.log.Info("dwProvType:" + dwProvType.ToString());
                iRetCode = CryptoUtils.Crypt_OpenDevice(ref hDev, szCommParam, szProvider, dwProvType, dwFlags);
                // A nonzero return code means failure for every device call here; the lookup turns
                // it into text for errmsg, and errcode keeps the raw code.
                if (iRetCode != 0)
                {
                    iErrMsgMaxLen = 256;
                    CryptoUtils.Crypt_GetErrorMsg(iRetCode, szErrMsg, iErrMsgMaxLen);
                    Console.WriteLine("密码设备打开失败(客户端)--" + szErrMsg.ToString());
                    errcode = iRetCode;
                    errmsg = "密码设备打开失败：" + szErrMsg.ToString();
                    return null;
                }
                DZQZPdfUtil.log.Info("打开设备成功...");
                Console.WriteLine("打开密码设备(客户端)--" + szErrMsg.ToString() + "    container=" + szCommParam.ToString() + ",  provider=" + szProvider);

                // Login uses the handle the open produced, so it has to follow a successful open.
                iRetCode = CryptoUtils.Crypt_Login(hDev, password);
                if (iRetCode != 0)
                {
                    iErrMsgMaxLen = 256;
                    CryptoUtils.Crypt_GetErrorMsg(iRetCode, szErrMsg, iErrMsgMaxLen);
                    Console.WriteLine("验证口令--" + szErrMsg.ToString());
                    errcode = iRetCode;
                    errmsg = "验证口令失败：" + szErrMsg.ToString();
                    return null;
                }

                //读取证书
                iRetCode = CryptoUtils.Crypt_ReadCert(hDev, 2, pbCert, ref certBuffLen);
                Console.WriteLine("读取USBKEY证书：" + szErrMsg.ToString());
                // If reading certificate index 2 fails, the method returns null before any signing
                // is attempted.
                if (iRetCode != 0)
                {
                    iErrMsgMaxLen = 256;
                    CryptoUtils.Crypt_GetErrorMsg(iRetCode, szErrMsg, iErrMsgMaxLen);
                    Console.WriteLine("读取USBKEY证书失败：" + szErrMsg.ToString());
                    errcode = iRetCode;
                    errmsg = "读取USBKEY证书失败：" + szErrMsg.ToString();
                    return null;
                }

                //签名
                iRetCode = CryptoUtils.Crypt_Sign(hDev, srcData, srcData.Length, CryptoUtils.CRYPT_ALGID_SM2_SM3, CryptoUtils.AT_SIGNATURE, outsignData, ref outsignDataLen);
                // On failure the device's message text is kept in errmsg and the partly used
                // buffer is discarded.
                if (iRetCode != 0)
                {
                    iErrMsgMaxLen = 256;
                    CryptoUtils.Crypt_GetErrorMsg(iRetCode, szErrMsg, iErrMsgMaxLen);
                    Console.WriteLine("签名失败：" + szErrMsg.ToString());
                    errcode = iRetCode;
                    errmsg = "签名失败：" + szErrMsg.ToString();
                    return null;
                }

                // Take(outsignDataLen) drops the unused tail of the 4096-byte buffer; a 72-byte
                // signature, for example, returns exactly 72 bytes.
                return outsignData.Take(outsignDataLen).ToArray();
            }
            finally
            {
                // Runs after each return above, so the handle is closed once per call. getSealImg
                // has no finally block and closes the handle on each of its paths itself.
                CryptoUtils.Crypt_CloseDevice(hDev);
            }
        }
        /// <summary>
        /// 验证卖家印章
        /// </summary>
        /// <param name="srcData">原文base64</param>
        /// <param name="signedData">待验证签章base64</param>
        /// <returns></returns>
        public static string VerifySignData(byte[] srcData, byte[] signedData)
        {
            // Starts from a success result; each failure below overwrites errCode and errMssage.
            // Library failures come back inside the JSON string rather than as exceptions.
            var vsr = new VerifySealResult();
            vsr.errCode = 0;
            vsr.errMssage = "验证成功！";
            vsr.sealMakeCert = "";
            vsr.sealUserCert = "";
            vsr.sealQzCert = "";
            vsr.bDate = "";
            vsr.eDate = "";
            vsr.qzDate = "";
            vsr.zName = "";
            vsr.uName = "";
            vsr.qzName = "";
            int ret = 0;
            var szErrMsg = new StringBuilder("", 256);
            int iErrMsgMaxLen = 0;

            DZQZPdfUtil.log.Info("开始RSA离线验签");
            // Certificate files are looked up under the DZQZCert folder of the application's base
            // directory, e.g. DZQZCert\caroot1.cer and DZQZCert\root1.cer for i = 1.
            string exeRoot = AppDomain.CurrentDomain.BaseDirectory;
            // CertNum from configuration sets how many caroot/root pairs are tried;
            // Convert.ToInt32 throws if the setting is not integer text.
            int certNum = Convert.ToInt32(ReadConf.GetConfig("CertNum"));
            DZQZPdfUtil.log.Info("RSA离线验签成功...");

            DZQZPdfUtil.log.Info("验证证书链...");
            // Tries the certificate pairs in turn and stops at the first one that verifies. A
            // failure with an earlier pair moves on to the next pair, and only a failure with the
            // last pair (i == certNum) returns its error JSON.
            for (int i = 1; i <= certNum; i++)
            {
                byte[] CaRootCert = new byte[MAX_BUF];
                int CaRootCertLen = MAX_BUF;
                string caRootCertPath = exeRoot + "DZQZCert\\caroot" + i.ToString() + ".cer";
                DZQZPdfUtil.log.Info("caRootCertPath:" + caRootCertPath);
                ret = CryptoUtils.ReadBinFile(caRootCertPath, CaRootCert, ref CaRootCertLen);
                if (ret != 0)
                {
                    iErrMsgMaxLen = 256;
                    CryptoUtils.Crypt_GetErrorMsg(ret, szErrMsg, iErrMsgMaxLen);
                    DZQZPdfUtil.log.Error("[" + caRootCertPath + "]读取文件失败:" + szErrMsg.ToString());
                    // A missing or unreadable caroot file is tolerated: its buffer becomes empty,
                    // and only the root certificate goes into this pair's chain.
                    CaRootCert = new byte[0];
                    CaRootCertLen = 0;
                }

                byte[] RootCert = new byte[MAX_BUF];
                int RootCertLen = MAX_BUF;
                string rootCertPath = exeRoot + "DZQZCert\\root" + i.ToString() + ".cer";
                DZQZPdfUtil.log.Info("rootCertPath:" + rootCertPath);
                ret = CryptoUtils.ReadBinFile(rootCertPath, RootCert, ref RootCertLen);
                if (ret != 0)
                {
                    iErrMsgMaxLen = 256;
                    CryptoUtils.Crypt_GetErrorMsg(ret, szErrMsg, iErrMsgMaxLen);
                    vsr.errCode = ret;
                    vsr.errMssage = "无法验证证书信任链！ [ " + ret + " ]" + szErrMsg.ToString();
                    DZQZPdfUtil.log.Error(JsonConvert.SerializeObject(vsr) + "请检查文件[" + rootCertPath + "]");
                    // The error stays recorded in vsr; it is returned only when this was the last
                    // pair, otherwise the next pair may still succeed and overwrite it.
                    if (i >= certNum)
                    {
                        return JsonConvert.SerializeObject(vsr);
                    }
                    continue;
                }

                byte[] P7srcCert = new byte[MAX_BUF];
                int P7srcCertLen = MAX_BUF;

                DZQZPdfUtil.log.Info("Crypt_SoftVerifySignedData...");
                // 根证书链 两个
                byte[] caRoots = new byte[CaRootCertLen + RootCertLen];
                Array.Copy(CaRootCert, caRoots, CaRootCertLen);
                Array.Copy(RootCert, 0, caRoots, CaRootCertLen, RootCertLen);
                int[] caRootLenList = new int[2];
                caRootLenList[0] = CaRootCertLen;
                caRootLenList[1] = RootCertLen;

                // Verifies signedData against srcData using this pair's chain. On success,
                // P7srcCert receives the certificate that the GetCertInfo calls below read from,
                // and P7srcCertLen is updated to its size.
                ret = CryptoUtils.Crypt_SoftVerifySignedDataEx(
                signedData, signedData.Length, 3,
                srcData, srcData.Length, null, 0,
                caRootLenList.Length, caRoots, caRootLenList,
                P7srcCert, ref P7srcCertLen);

                if (ret != 0)
                {
                    iErrMsgMaxLen = 256;
                    CryptoUtils.Crypt_GetErrorMsg(ret, szErrMsg, iErrMsgMaxLen);
                    vsr.errCode = ret;
                    vsr.errMssage = "验证签名失败  " + szErrMsg.ToString();
                    vsr.resultStr = "验证签名失败!具体错误原因参见错误信息！";
                    DZQZPdfUtil.log.Error("验证签名失败  " + szErrMsg.ToString());
                    if (i >= certNum)
                    {
                        return JsonConvert.SerializeObject(vsr);
                    }
                    continue;
                }

                DZQZPdfUtil.log.Info("获取签章证书信息...");
                // Each GetCertInfo call selects one certificate field through cert_choice and
                // reuses nTempBuff. The output length comes back in nTempBuffMaxLen, so it is
                // reset to MAX_BUF before each later call to restore the full capacity.
                int cert_choice = 0x41b;
                int nTempBuffLen = 0;
                byte[] nTempBuff = new byte[MAX_BUF];
                int nTempBuffMaxLen = MAX_BUF;
                ret = CryptoUtils.GetCertInfo(P7srcCertLen, P7srcCert, cert_choice, ref nTempBuffLen, ref nTempBuffMaxLen, nTempBuff);
                // The field read with this choice becomes uName; the next three choices give zName
                // and then the start and end validity strings.
                vsr.uName = Encoding.UTF8.GetString(nTempBuff.Take(nTempBuffMaxLen).ToArray());

                nTempBuffMaxLen = MAX_BUF;
                cert_choice = 0x419;
                ret = CryptoUtils.GetCertInfo(P7srcCertLen, P7srcCert, cert_choice, ref nTempBuffLen, ref nTempBuffMaxLen, nTempBuff);
                vsr.zName = Encoding.UTF8.GetString(nTempBuff.Take(nTempBuffMaxLen).ToArray());

                nTempBuffMaxLen = MAX_BUF;
                cert_choice = 0x415;
                ret = CryptoUtils.GetCertInfo(P7srcCertLen, P7srcCert, cert_choice, ref nTempBuffLen, ref nTempBuffMaxLen, nTempBuff);
                string bDate = Encoding.UTF8.GetString(nTempBuff.Take(nTempBuffMaxLen).ToArray());

                nTempBuffMaxLen = MAX_BUF;
                cert_choice = 0x416;
                ret = CryptoUtils.GetCertInfo(P7srcCertLen, P7srcCert, cert_choice, ref nTempBuffLen, ref nTempBuffMaxLen, nTempBuff);
                string eDate = Encoding.UTF8.GetString(nTempBuff.Take(nTempBuffMaxLen).ToArray());
                string dateStr = "";
                // Text without a dash is treated as 14 compact digits and cut at fixed positions;
                // for example, 12345678901234 becomes 1234-56-78 90:12:34. Text containing a dash
                // is kept as is. A compact string shorter than 14 characters makes Substring throw
                // ArgumentOutOfRangeException.
                if (!bDate.Contains("-"))
                {
                    dateStr = bDate.Substring(0, 4) + "-" + bDate.Substring(4, 2) + "-" + bDate.Substring(6, 2) + " " + bDate.Substring(8, 2) + ":" + bDate.Substring(10, 2) + ":" + bDate.Substring(12, 2);
                }
                else
                {
                    dateStr = bDate;
                }
                vsr.bDate = dateStr;
                // The end date goes through the same dash test and fixed-position reformatting as
                // the start date.
                if (!eDate.Contains("-"))
                {
                    dateStr = eDate.Substring(0, 4) + "-" + eDate.Substring(4, 2) + "-" + eDate.Substring(6, 2) + " " + eDate.Substring(8, 2) + ":" + eDate.Substring(10, 2) + ":" + eDate.Substring(12, 2);
                }
                else
                {
                    dateStr = eDate;
                }
                vsr.eDate = dateStr;
                DZQZPdfUtil.log.Info("验证签章成功");
                vsr.errMssage = "验证成功！";
                // Leaves the loop after the first pair that verifies, so later pairs are not
                // tried.
                break;
            }

            // ret holds the return value of the last call that ran in the loop body; on the
            // breaking path, that is the final GetCertInfo call.
            vsr.errCode = ret;
            vsr.resultStr = "本文档自签章以来未被修改！";
            DZQZPdfUtil.log.Error(JsonConvert.SerializeObject(vsr));
            return JsonConvert.SerializeObject(vsr);
        }

        /// <summary>
        /// Verifies an electronic seal signature over srcData and returns a VerifySealResult as
        /// JSON. flag 1 goes to VerifySignData; any other value runs these steps in order: parse
        /// the signature structure, parse the embedded seal, compare the seal's end date with now
        /// and with the signing time, split out and SM2-verify the signed part, check the signer
        /// certificate against the configured root pairs, require the signer certificate inside the
        /// seal's user certificate, then compare srcData's SM3 hash. Structural and signature
        /// failures return early; expiry and a hash mismatch are recorded and the method continues.
        /// </summary>
        public static string VerifyQZ(byte[] srcData, byte[] Signature, int flag)
        {
            if (flag == 1)
            {
                DZQZPdfUtil.log.Info("RSA标准验签...");
                return VerifySignData(srcData, Signature);
            }
            DZQZPdfUtil.log.Info("SM2标准验签...");
            byte[] SealStructData = Signature;
            int SealStructData_len = Signature.Length;

            VerifySealResult vsr = new VerifySealResult();

            vsr.errCode = 0;
            vsr.errMssage = "验证成功！";
            vsr.sealMakeCert = "";
            vsr.sealUserCert = "";
            vsr.sealQzCert = "";
            vsr.bDate = "";
            vsr.eDate = "";
            vsr.qzDate = "";
            vsr.zName = "";
            vsr.uName = "";
            vsr.qzName = "";

            var outStrinfo2 = new StringBuilder("");

            var szErrMsg = new StringBuilder("", 256);
            int ret = 0;
            int iErrMsgMaxLen = 0;


            // Passed by ref to QzParse, which may overwrite it; neither it nor cipherChoice is
            // read afterwards.
            int versionIdentify = 0x333324; // 版本标识
            int cipherChoice = 0;       // 签章结构体 算法标志

            ///签章人证书
            byte[] selfCert = new byte[MAX_BUF];
            // This length and the other ...Len values paired with buffers below start as the
            // buffer's capacity. After the parse, the code treats each as the number of bytes
            // filled, as Take does with them further down.
            int selfCertLen = MAX_BUF;

            ///时间戳
            byte[] timeStamp = new byte[MAX_BUF * 2];
            int timeStampLen = MAX_BUF * 2;

            ///版本
            int nVersion = 4;

            ///印章结构数据
            byte[] seal = new byte[MAX_BUF * 10];
            int sealLen = MAX_BUF * 10;

            ///签章时间
            byte[] generalizedTime = new byte[32];
            int generalizedTimeLen = 32;

            ///原文杂凑值
            byte[] dataHash = new byte[64];
            // After QzParse this is the length of the document hash stored in the structure; the
            // tamper check compares that many bytes with the 32-byte SM3 digest of srcData.
            int dataHashLen = 64;

            ///属性信息
            byte[] propertyInfo = new byte[512];
            int propertyInfoLen = 512;

            ///扩展数据
            byte[] extDatas = new byte[MAX_BUF];
            int extDatasLen = MAX_BUF;

            DZQZPdfUtil.log.Info("开始解析电子签章...");
            // Breaks the signature structure into parts that later steps depend on: seal/sealLen
            // goes to yzParseEx, generalizedTime becomes the signing time compared with the seal's
            // end date, dataHash is compared with the SM3 digest, and timeStamp fills
            // out_timeStample.
            ret = DZQZCltUtil.QzParse(SealStructData, SealStructData_len, ref versionIdentify, ref cipherChoice, selfCert, ref selfCertLen, timeStamp, ref timeStampLen, ref nVersion,
                seal, ref sealLen, generalizedTime, ref generalizedTimeLen, dataHash, ref dataHashLen, propertyInfo, ref propertyInfoLen, extDatas, ref extDatasLen);

            if (ret == 0)
            {
                DZQZPdfUtil.log.Info("\t解析签章结构体成功" + "  ret = " + ret.ToString() + "   签章结构体长度 = " + Signature.Length.ToString());
            }
            else
            {
                // A structure that cannot be parsed ends verification here, before any certificate
                // or date is examined.
                vsr.errCode = ret;
                vsr.errMssage = "签章结构体错误！[ " + ret + " ]";
                DZQZPdfUtil.log.Error("解析签章结构体错误！[ " + ret + " ]");
                return JsonConvert.SerializeObject(vsr);
            }

            DZQZPdfUtil.log.Info("结束解析电子签章...");

            ///协议ID
            int nTempBuffLen = 0;

            ///声明信息
            int declareLen = 0;

            ///印章制作者证书
            byte[] nTempBuff = new byte[MAX_BUF];
            // nTempBuff and this length receive the certificate that becomes sealMakeCert and is
            // the source of zName.
            int nTempBuffMaxLen = MAX_BUF;

            ///印章制作者信息结构
            byte[] sealMakeInfo = new byte[32];
            int sealMakeInfoLen = 32;

            ///签名公钥类型
            int pubKeyType = 0;

            byte[] pubKey = new byte[512];
            int pubKeyMaxLen = 512;

            byte[] sealCodeBuff = new byte[32];
            int sealCodeLen = 32;

            int certMaxLen = MAX_BUF;

            ///印章参数
            byte[] eSealParam = new byte[512];
            int eSealParamMaxLen = 512;

            int userCertMaxLen = MAX_BUF;

            ///签章人证书
            byte[] userCert = new byte[MAX_BUF * 4];
            int userCertLen = MAX_BUF * 4;

            ///制作时间
            byte[] sealMakeTime = new byte[32];
            int sealMakeTimeLen = 32;

            ///有效开始时间
            byte[] eSealBTime = new byte[32];
            int eSealBTimeLen = 32;

            ///有效结束时间
            byte[] eSealETime = new byte[32];
            int eSealETimeLen = 32;

            ///印章ID
            byte[] sealIDbuff = new byte[32];
            int sealIDvuffMaxLen = 32;

            ///图片内容 	32768个字节
            byte[] sealPicBuff = new byte[MAX_BUF * 8];
            int sealPicBuffMaxLen = MAX_BUF * 8;

            ///图片宽
            int imagewidth = 512;

            ///图片高
            int imageheight = 512;

            ///图片类型
            byte[] imageTypeWcs = new byte[512];
            int imageTypeWcsMaxLen = 512;

            ///验章摘要算法
            int digestAlgKey = 32;

            ///验章摘要算法
            byte[] digestAlgWcs = new byte[512];
            int digestAlgWceMaxLen = 512;

            ///签名算法
            int signMethod = 32;

            ///签名值
            byte[] signValue = new byte[512];
            int signValueMaxLen = 32;
            int signValueType = 32;

            DZQZPdfUtil.log.Info("开始验证电子签章结构体...");
            // Parses the seal structure taken from the signature. The outputs used later are
            // userCert (authorization check and uName), eSealBTime and eSealETime (validity
            // dates), sealMakeTime, nTempBuff, pubKey, pubKeyType, sealCodeBuff and eSealParam
            // (descriptive fields).
            ret = DZQZCltUtil.yzParseEx(
                1,                          // 版本标识
                seal, sealLen,              // 印章结构体
                ref nTempBuffLen,           // 协议ID
                ref declareLen,             // 声明信息
                nTempBuff, ref nTempBuffMaxLen,
                sealMakeInfo,               // 印章制作者信息
                ref sealMakeInfoLen,
                ref pubKeyType,
                pubKey, ref pubKeyMaxLen,
                sealCodeBuff, ref sealCodeLen,
                ref certMaxLen,
                eSealParam, ref eSealParamMaxLen, // 印章参数
                ref userCertMaxLen,
                userCert, ref userCertLen,
                sealMakeTime, ref sealMakeTimeLen, // 制作时间
                eSealBTime, ref eSealBTimeLen,     // 有效开始时间
                eSealETime, ref eSealETimeLen,     // 有效结束时间
                sealIDbuff, ref sealIDvuffMaxLen,  // 印章ID
                sealPicBuff,                // 图片内容
                ref sealPicBuffMaxLen,
                ref imagewidth,             // 图片宽,
                ref imageheight,            // 图片高,
                imageTypeWcs,               // 图片类型,
                ref imageTypeWcsMaxLen,
                ref digestAlgKey,
                digestAlgWcs,
                ref digestAlgWceMaxLen,
                ref signMethod,             // 签名算法
                signValue,                  // 签名值,
                ref signValueMaxLen,
                ref signValueType
            );

            if (ret == 0)
            {
                DZQZPdfUtil.log.Info("解析印章结构体成功  ret = " + ret.ToString());
            }
            else
            {

                vsr.errCode = ret;
                vsr.errMssage = "电子印章结构错误！[ " + ret + " ]";
                DZQZPdfUtil.log.Error("验证电子印章结构错误！[" + ret + "]");
                return JsonConvert.SerializeObject(vsr);
            }
            DZQZPdfUtil.log.Info("结束验证电子签章结构体...");
            // The date bytes are decoded with Encoding.Default after being cut to the lengths the
            // parsers returned.
            string sealMakeTimeStr = Encoding.Default.GetString(sealMakeTime.Take(sealMakeTimeLen).ToArray());
            string bDate = Encoding.Default.GetString(eSealBTime.Take(eSealBTimeLen).ToArray());
            string eDate = Encoding.Default.GetString(eSealETime.Take(eSealETimeLen).ToArray());
            string signDate = Encoding.Default.GetString(generalizedTime.Take(generalizedTimeLen).ToArray());
            // Format u yields yyyy-MM-dd HH:mm:ssZ. Removing the Z and parsing again gives the
            // current local time truncated to whole seconds, which is compared below with no
            // time-zone conversion.
            string nowTime = DateTime.Now.ToString("u").Replace("Z", "");
            DateTime eDateTime;
            // A compact end date is parsed with the exact 14-digit pattern; any text containing a
            // dash goes through general parsing. Either parse throws FormatException on text it
            // cannot read, and nothing in this method catches it. The same holds for
            // DateTime.Parse(signDate) below.
            if (!eDate.Contains("-"))
            {
                eDateTime = DateTime.ParseExact(eDate, "yyyyMMddHHmmss", CultureInfo.CurrentCulture);
            }
            else
            {
                eDateTime = DateTime.Parse(eDate);
            }
            // When both the current time and the signing time are later than the seal's end, the
            // seal was already expired when it was applied, and the method returns 0x1006 at once.
            // When the signing time is on or before the end and only now is later, the next branch
            // applies instead.
            if (DateTime.Parse(nowTime) > eDateTime && DateTime.Parse(signDate) > eDateTime)
            {
                ret = 0x1006;
                vsr.errCode = ret;
                vsr.errMssage = "印章已失效,且为非法签章！[ " + ret + " ]";
                vsr.resultStr = "签章时印章已经失效！";
                DZQZPdfUtil.log.Error("印章已失效,且为非法签章！[ " + ret + " ]" + "签章时印章已经失效！");
                return JsonConvert.SerializeObject(vsr);
            }
            int expiredCode = 0;
            // Expired now but valid at signing: the code goes into expiredCode and verification
            // continues. expiredCode later becomes errCode once a certificate pair verifies, and
            // it keeps the final success message from being written.
            if ((DateTime.Parse(nowTime) > eDateTime) && (DateTime.Parse(signDate) <= eDateTime))
            {
                ret = 0x1001;
                expiredCode = ret;
                vsr.errCode = ret;
                vsr.errMssage = "印章已失效,但是签章时未失效！[ " + ret + " ]" ;
                vsr.resultStr = "签章日期错误或印章已经失效！";
                DZQZPdfUtil.log.Error("印章已失效,但是签章时未失效！[ " + ret + " ]" + "签章日期错误或印章已经失效！");
            }

            // Capacity for the to-be-signed part is the structure length plus 11264 bytes; a
            // 3000-byte structure gives 3000 + 1024 + 10240 = 14264.
            int tbsSignLen = SealStructData_len + 1024 + 10240;
            byte[] tbsSign = new byte[tbsSignLen];
            byte[] signerCert = new byte[MAX_BUF];
            int signerCertLen = MAX_BUF;
            byte[] signAlg = new byte[32];
            int signAlgLen = 32;
            byte[] signatureValue = new byte[MAX_BUF * 5];
            int signatureValueLen = MAX_BUF * 5;
            byte[] signTime = new byte[32];
            int signTimeLen = 32;
            int src_cert_len = 0;


            DZQZPdfUtil.log.Info("开始拆分签章结构体...");
            // Separates the signed portion tbsSign from the signer certificate, algorithm,
            // signature value and time; tbsSign, signatureValue and signerCert feed the SM2 check
            // below.
            ret = DZQZCltUtil.QzSplit(
                SealStructData, SealStructData.Length, // 签章结构体
                tbsSign, ref tbsSignLen,          // 待签名数据
                signerCert, ref signerCertLen, // 签章人证书
                signAlg, ref signAlgLen,            // 签名算法
                signatureValue, ref signatureValueLen,  // 签名值
                signTime, ref signTimeLen,  // 时间戳
                ref src_cert_len);

            if (ret == 0)
            {
                DZQZPdfUtil.log.Info("拆分签章结构体成功，为5部分，为验证签章结构体签名做准备[" + ret.ToString() + "]" + outStrinfo2.ToString());
            }
            else
            {
                vsr.errCode = ret;
                vsr.errMssage = "签章结构体错误！[ " + ret + " ]";
                DZQZPdfUtil.log.Error("签章结构体错误！[ " + ret + " ]");
                return JsonConvert.SerializeObject(vsr);
            }
            DZQZPdfUtil.log.Info("开始拆分签章结构体...");

            int certNum = Convert.ToInt32(ReadConf.GetConfig("CertNum"));
            DZQZPdfUtil.log.Info("certNum:" + certNum.ToString());
            string exeRoot = AppDomain.CurrentDomain.BaseDirectory;

            DZQZPdfUtil.log.Info("开始SM2离线验签...");
            // Verifies signatureValue over tbsSign with signerCert using SM2 with SM3, passing 32
            // as given. It runs before the chain check, so an invalid signature returns before any
            // certificate file is opened.
            ret = CryptoUtils.Crypt_SoftVerifySign(tbsSign, tbsSignLen, CryptoUtils.CRYPT_ALGID_SM2_SM3, 32, signatureValue, signatureValueLen, signerCert, signerCertLen);
            if (ret != 0)
            {
                iErrMsgMaxLen = 256;
                CryptoUtils.Crypt_GetErrorMsg(ret, szErrMsg, iErrMsgMaxLen);
                vsr.errCode = ret;
                vsr.errMssage = "验证签章结构体签名错误！ [ " + ret + " ]" + szErrMsg.ToString();
                DZQZPdfUtil.log.Error("验证签名失败  " + szErrMsg.ToString());
                return JsonConvert.SerializeObject(vsr);
            }
            DZQZPdfUtil.log.Info("SM2离线验签成功...");

            DZQZPdfUtil.log.Info("验证证书链...");
            // Same pair-by-pair scheme as VerifySignData, but the files are read with FileStream.
            // A missing file therefore throws FileNotFoundException out of VerifyQZ instead of
            // being logged and skipped.
            for (int i = 1; i <= certNum; i++)
            {
                string caRootCertPath = exeRoot + "DZQZCert\\caroot" + i.ToString() + ".cer";
                DZQZPdfUtil.log.Info("caRootCertPath: " + caRootCertPath);
                FileStream caRootCertFs = new FileStream(caRootCertPath, FileMode.Open, FileAccess.Read);
                // The buffer is sized to the file's length, and the stream is closed right after
                // the single read.
                byte[] CaRootCert = new byte[caRootCertFs.Length];
                int CaRootCertLen = (int)caRootCertFs.Length;
                caRootCertFs.Read(CaRootCert, 0, CaRootCertLen);
                caRootCertFs.Close();

                string rootCertPath = exeRoot + "DZQZCert\\root" + i.ToString() + ".cer";
                DZQZPdfUtil.log.Info("rootCertPath: " + rootCertPath);
                FileStream rootCertFs = new FileStream(rootCertPath, FileMode.Open, FileAccess.Read);
                byte[] RootCert = new byte[rootCertFs.Length];
                int RootCertLen = (int)rootCertFs.Length;
                rootCertFs.Read(RootCert, 0, RootCertLen);
                rootCertFs.Close();

                // Both certificates of a pair are passed to Crypt_AddRootCert before the signer
                // certificate is checked. This loop removes nothing added by earlier pairs.
                ret = CryptoUtils.Crypt_AddRootCert(CaRootCert, CaRootCertLen);
                if (ret != 0)
                {
                    iErrMsgMaxLen = 256;
                    CryptoUtils.Crypt_GetErrorMsg(ret, szErrMsg, iErrMsgMaxLen);
                    vsr.errCode = ret;
                    vsr.errMssage = "添加证书链失败 [ " + ret + " ]" + szErrMsg.ToString();
                    DZQZPdfUtil.log.Error("验证签名失败  " + szErrMsg.ToString());
                    if (i >= certNum)
                    {
                        return JsonConvert.SerializeObject(vsr);
                    } else { continue; }
                }

                ret = CryptoUtils.Crypt_AddRootCert(RootCert, RootCertLen);
                if (ret != 0)
                {
                    iErrMsgMaxLen = 256;
                    CryptoUtils.Crypt_GetErrorMsg(ret, szErrMsg, iErrMsgMaxLen);
                    vsr.errCode = ret;
                    vsr.errMssage = "添加证书链失败 [ " + ret + " ]" + szErrMsg.ToString();
                    DZQZPdfUtil.log.Error("验证签名失败  " + szErrMsg.ToString());
                    if (i >= certNum)
                    {
                        return JsonConvert.SerializeObject(vsr);
                    }
                    else { continue; }
                }

                // Checks signerCert's validity, passing 3, once this pair's roots are added.
                // Success breaks out with errCode set to expiredCode, which clears any failure
                // code left by an earlier pair.
                ret = CryptoUtils.Crypt_VerifyCertValidityEx(signerCert, signerCertLen, 3);
                if (ret != 0)
                {
                    iErrMsgMaxLen = 256;
                    CryptoUtils.Crypt_GetErrorMsg(ret, szErrMsg, iErrMsgMaxLen);
                    vsr.errCode = ret;
                    vsr.errMssage = "验证证书链失败 [ " + ret + " ]" + szErrMsg.ToString();
                    DZQZPdfUtil.log.Error("验证签名失败  " + szErrMsg.ToString());
                    if (i >= certNum)
                    {
                        return JsonConvert.SerializeObject(vsr);
                    }
                    continue;
                    
                }
                DZQZPdfUtil.log.Info("验证签章成功");
                vsr.errCode = expiredCode;
                break;
            }

            // 获取授权
            string userCertHex = StringUtil.ByteToHexStr(userCert, userCertLen);
            string signerCertHex = StringUtil.ByteToHexStr(signerCert, signerCertLen);
            if (!userCertHex.Contains(signerCertHex))
            {
                vsr.errCode = 0x1005;
                vsr.errMssage = " 签章有问题，该用户无权盖章！";
                vsr.resultStr = "签章有问题，该用户无权盖章！";
                DZQZPdfUtil.log.Error(JsonConvert.SerializeObject(vsr));
                return JsonConvert.SerializeObject(vsr);
            }

            // 判断文档是否被篡改

            byte[] SrcHash = new byte[64];
            int SrcHashLen = 64;

            // SM3 produces a 32-byte digest into the 64-byte buffer, so SrcHashLen is cut to 32
            // after DoFinal and only those bytes take part in the comparison.
            SM3Digest digest = new SM3Digest();
            digest.BlockUpdate(srcData, 0, srcData.Length);
            digest.DoFinal(SrcHash, 0);
            SrcHashLen = 32;

            int is_same;
            // Comparing the Base64 texts of the two byte ranges amounts to comparing the bytes
            // themselves; a stored hash whose length is not 32 cannot match.
            if (string.Compare(Convert.ToBase64String(SrcHash.Take(SrcHashLen).ToArray()), Convert.ToBase64String(dataHash.Take(dataHashLen).ToArray())) != 0)
            {
                is_same = 0;
            }
            else
            {
                is_same = 1;
            }

            // A mismatch sets 0x1005 but does not return, so the certificates, dates and names are
            // still filled and the caller gets a complete result carrying the failure code.
            if (is_same == 0)
            {
                vsr.errCode = 0x1005;
                vsr.errMssage = " 文档自本签章以来，文档被篡改！ ";
                vsr.resultStr = "文档自本签章以来，文档被篡改！";
                DZQZPdfUtil.log.Error("文档自本签章以来，文档被篡改！");
            }

            vsr.sealUserCert = Convert.ToBase64String(userCert.Take(userCertLen).ToArray());
            vsr.sealQzCert = Convert.ToBase64String(signerCert.Take(signerCertLen).ToArray());
            vsr.sealMakeCert = Convert.ToBase64String(nTempBuff.Take(nTempBuffMaxLen).ToArray());
            // The success texts replace the earlier messages only when the hash matched and the
            // seal was not expired; otherwise the expiry or tamper texts stay.
            if (is_same == 1 && expiredCode == 0)
            {
                vsr.errMssage = "验证通过！";
                vsr.resultStr = "自应用本签章以来，文档未被修改！";
            }
            // The seal's raw date strings are stored, unlike VerifySignData, which reformats
            // compact dates.
            vsr.bDate = bDate;
            vsr.eDate = eDate;
            vsr.qzDate = signDate;
            vsr.sealMakeTime = sealMakeTimeStr;

            // The same cert_choice reads one field from three certificates: nTempBuff (the
            // seal-maker certificate) gives zName, userCert gives uName and signerCert gives
            // qzName. Each call returns the output length in nBuffMaxLen, so it is reset to
            // MAX_BUF before the next call; the first call starts at 512.
            int cert_choice = 0x41b;
            int nBuffLen = 512;
            int nBuffMaxLen = 512;
            byte[] nBuff = new byte[MAX_BUF];
            ret = CryptoUtils.GetCertInfo(nTempBuffMaxLen, nTempBuff.Take(nTempBuffMaxLen).ToArray(), cert_choice, ref nBuffLen, ref nBuffMaxLen, nBuff);
            vsr.zName = Encoding.UTF8.GetString(nBuff.Take(nBuffMaxLen).ToArray());

            nBuffMaxLen = MAX_BUF;
            ret = CryptoUtils.GetCertInfo(userCertLen, userCert.Take(userCertLen).ToArray(), cert_choice, ref nBuffLen, ref nBuffMaxLen, nBuff);
            vsr.uName = Encoding.UTF8.GetString(nBuff.Take(nBuffMaxLen).ToArray());

            nBuffMaxLen = MAX_BUF;
            ret = CryptoUtils.GetCertInfo(signerCertLen, signerCert.Take(signerCertLen).ToArray(), cert_choice, ref nBuffLen, ref nBuffMaxLen, nBuff);
            vsr.qzName = Encoding.UTF8.GetString(nBuff.Take(nBuffMaxLen).ToArray());

            nBuffMaxLen = MAX_BUF;
            // Choices 0x0009 and 0x001 read two more fields from userCert, stored as pro_name and
            // serialNumber after decoding with Encoding.Default.
            ret = CryptoUtils.GetCertInfo(userCertLen, userCert.Take(userCertLen).ToArray(), 0x0009, ref nBuffLen, ref nBuffMaxLen, nBuff);
            vsr.pro_name = Encoding.Default.GetString(nBuff.Take(nBuffMaxLen).ToArray());

            nBuffMaxLen = MAX_BUF;
            ret = CryptoUtils.GetCertInfo(userCertLen, userCert.Take(userCertLen).ToArray(), 0x001, ref nBuffLen, ref nBuffMaxLen, nBuff);
            vsr.serialNumber = Encoding.Default.GetString(nBuff.Take(nBuffMaxLen).ToArray());

            // Copies the first ref output of yzParseEx as produced, with no conversion.
            vsr.cipher_choice = nTempBuffLen;

            try
            {
                // GetString throws if timeStampLen is larger than the 8192-byte buffer; the catch
                // only logs a warning and leaves out_timeStample null.
                vsr.out_timeStample = Encoding.Default.GetString(timeStamp, 0, timeStampLen);
            }
            catch
            {
                DZQZPdfUtil.log.Warn("获取时间戳信息失败");
            }

            // These fields decode parser outputs cut to their returned lengths; singerId is the
            // constant ES, and singerVersion is pubKeyType written as a number.
            vsr.ManufacturerIdent = Encoding.ASCII.GetString(pubKey, 0, pubKeyMaxLen);
            vsr.singerId = "ES";
            vsr.singerVersion = pubKeyType.ToString();
            vsr.sealIdent = Encoding.UTF8.GetString(sealCodeBuff, 0, sealCodeLen);
            vsr.singerName = Encoding.UTF8.GetString(eSealParam, 0, eSealParamMaxLen);

            DZQZPdfUtil.log.Info(JsonConvert.SerializeObject(vsr));
            DZQZPdfUtil.log.Info("结束SM2离线验签...");
            // The same JSON that was just logged is returned.
            return JsonConvert.SerializeObject(vsr);
        }



        /// <summary>
        /// 根据qzList参数获取指定印章图片
        /// </summary>
        /// <param name="qzList"></param>
        /// <returns></returns>
        public static byte[] getSealImgs(string qzList)
        {

            // Uses the log4net logger named log rather than DZQZPdfUtil.log.
            var log = log4net.LogManager.GetLogger("log");
            // ret and errInfo only shape log messages. The caller sees null on any failure, and
            // after a failed picture parse it can read the errcode and errmsg that getSealImg
            // left.
            int ret = 0;
            string errInfo = "";
            QzListClassEx qlc = null;
            try
            {
                // A JSON literal null deserializes to null and malformed JSON throws; both paths
                // return null.
                qlc = JsonConvert.DeserializeObject<QzListClassEx>(qzList);
                if (qlc == null)
                {
                    ret = -2;
                    errInfo = "签章列表错误";
                    log.Error(errInfo);
                    System.GC.Collect();
                    System.GC.Collect();
                    return null;
                }

            }
            catch (Exception e)
            {
                ret = -1;
                errInfo = "解析qzList失败:" + e.Message;
                log.Error(errInfo);
                System.GC.Collect();
                return null;
            }

            string exSeal = qlc.Seal;
            // The raw qzList is saved before the seal is decoded, so it stays in SaveValue even
            // when decoding or parsing then fails.
            SaveValue.qzList = qzList;
            ///获取签章图片
            log.Info("开始获取签章图片...");
            byte[] bExSeal;
            try
            {
                // A missing seal key leaves Seal null; Convert.FromBase64String(null) then throws
                // ArgumentNullException, which is caught here along with malformed Base64.
                bExSeal = Convert.FromBase64String(exSeal);
            }
            catch (Exception e)
            {
                ret = -1;
                errInfo = "解析印章失败:" + e.Message;
                log.Error(errInfo);
                return null;
            }
            // The decoded seal bytes are saved before parsing, so SaveValue.exSealData holds them
            // even if the parse below fails.
            SaveValue.exSealData = bExSeal;
            byte[] imgStream = null;
            // Parses the bytes as a seal structure and returns its picture; that overload also
            // sets SaveValue.width and height on success.
            imgStream = getSealImg(bExSeal, bExSeal.Length);
            if (imgStream == null)
            {
                // These are the static values that getSealImg set just before returning null.
                ret = errcode;
                errInfo = errmsg;
                log.Error("获取签章图片失败:code:" + ret + " msg:" + errInfo);
                return null;
            }
            return imgStream;
        }

        /// <summary>
        /// 获取电子印章图片
        /// </summary>
        /// <returns></returns>
        public static byte[] getSealImg()
        {
            // Receives the seal data read from the device; capacity is 40960 bytes, and
            // sealDataLen is updated to the amount read.
            int sealDataLen = MAX_BUF * 10;
            byte[] sealData = new byte[MAX_BUF * 10];
            IntPtr hDev = new IntPtr(1024);
            string szCommParam = SaveValue.container;
            var szErrMsg = new StringBuilder("", 256);
            int iRetCode = 0;
            int iErrMsgMaxLen = 0;
            string szProvider = SaveValue.provider;
            uint dwProvType = SaveValue.dwProvType;
            uint dwFlags = 0x00000000;
            // Only the open is inside the try; each later failure path closes the handle itself.
            try
            {
                DZQZPdfUtil.log.Info("开始Crypt_OpenDevice...");
                DZQZPdfUtil.log.Debug("container:" + szCommParam + " provider:" + szProvider + " dwProvType:" + dwProvType.ToString());
                iRetCode = CryptoUtils.Crypt_OpenDevice(ref hDev, szCommParam, szProvider, dwProvType, dwFlags);
                if (iRetCode != 0)
                {
                    iErrMsgMaxLen = 256;
                    CryptoUtils.Crypt_GetErrorMsg(iRetCode, szErrMsg, iErrMsgMaxLen);
                    CryptoUtils.Crypt_CloseDevice(hDev);
                    errcode = iRetCode;
                    errmsg = "密码设备打开失败：" + szErrMsg.ToString();
                    DZQZPdfUtil.log.Error(errmsg);
                    return null;
                }
                DZQZPdfUtil.log.Info("打开密码设备(客户端)--" + iRetCode.ToString() + " " + szErrMsg.ToString());
                DZQZPdfUtil.log.Info("结束Crypt_OpenDevice...");
            }
            catch (Exception e)
            {
                CryptoUtils.Crypt_CloseDevice(hDev);
                errcode = iRetCode;
                errmsg = "发生异常！ " + e.Message;
                DZQZPdfUtil.log.Error(errmsg);
                return null;
            }
            // Logs in with SaveValue.pwd, so that password must be set before this method is
            // called.
            string pwd = SaveValue.pwd;
            //验证口令
            iRetCode = CryptoUtils.Crypt_Login(hDev, pwd);
            if (iRetCode != 0)
            {
                iErrMsgMaxLen = 256;
                CryptoUtils.Crypt_GetErrorMsg(iRetCode, szErrMsg, iErrMsgMaxLen);
                CryptoUtils.Crypt_CloseDevice(hDev);
                errcode = iRetCode;
                errmsg = "验证口令--" + szErrMsg.ToString();
                DZQZPdfUtil.log.Error(errmsg);
                return null;
            }

            DZQZPdfUtil.log.Info("开始获取电子印章结构体Crypt_EPS_ReadESealData...");
            //读取电子印章，读取的结果保存到sealData全局变量中
            iRetCode = CryptoUtils.Crypt_EPS_ReadESealData(hDev, CryptoUtils.EPST_SKEKY_IDX_EDK, CryptoUtils.SGD_SM4_ECB, sealData, ref sealDataLen);
            // A read failure closes the device and returns null, with the library's message added
            // to errmsg.
            if (iRetCode != 0)
            {
                iErrMsgMaxLen = 256;
                CryptoUtils.Crypt_GetErrorMsg(iRetCode, szErrMsg, iErrMsgMaxLen);
                errcode = iRetCode;
                errmsg = "获取usbkey中电子印章错误！ [ " + iRetCode + " ] " + szErrMsg.ToString();
                DZQZPdfUtil.log.Error(errmsg);
                CryptoUtils.Crypt_CloseDevice(hDev);
                return null;
            }
            // The whole 40960-byte buffer and the actual length are stored separately, so readers
            // of SaveValue.sealData must use sealDataLen to find the valid bytes.
            SaveValue.sealData = sealData;
            SaveValue.sealDataLen = sealDataLen;
            // The device is closed before parsing; the remaining steps work only on the bytes
            // already read.
            CryptoUtils.Crypt_CloseDevice(hDev);
            DZQZPdfUtil.log.Info("结束获取电子印章结构体Crypt_EPS_ReadESealData...");

            ///解析电子印章的结构体
            byte[] sealType = new byte[256];
            int sealTypeLen = 256;
            byte[] sealData1 = new byte[256];
            int sealData1Len = 256;
            byte[] signAlg = new byte[256];           // 02 11
            int signAlgLen = 256;
            byte[] signerInfo = new byte[256];
            int signerInfoLen = 256;
            byte[] encryptAlg = new byte[256];
            int encryptAlgLen = 256;
            byte[] encSignCert = new byte[256];       // 0x82
            int encSignCertLen = 256;
            byte[] encEncCert = new byte[256];         // 0x83
            int encEncCertLen = 256;
            byte[] evfAlg = new byte[256];
            int evfAlgLen = 256;
            byte[] encSignValue = new byte[256];      // 0x84
            int encSignValueLen = 256;
            byte[] encSymmValue = new byte[256];       // 0x85  加密密钥 enc_session_key_rs
            int encSymmValueLen = 256;
            byte[] encPicAlg = new byte[256];         // 加密公钥算法
            int encPicAlgLen = 256;
            byte[] encPic = new byte[256];            // 0x87
            int encPicLen = 256;
            byte[] extData1 = new byte[256];
            int extData1Len = 256;
            byte[] extData2 = new byte[256];
            int extData2Len = 256;
            byte[] extData3 = new byte[256];
            int extData3Len = 256;
            byte[] extData4 = new byte[256];
            int extData4Len = 256;
            byte[] encFileData = new byte[MAX_BUF * 20];
            // 81920-byte capacity for the part that yzParseEx parses next.
            int encFileDataLen = MAX_BUF * 20;

            DZQZPdfUtil.log.Info("开始拆分公安下发加密文件EncFilesplit...");
            // Splits the data read from the device into its components; encFileData and its
            // returned length feed the yzParseEx call below.
            iRetCode = DZQZCltUtil.EncFilesplit(
                sealData, sealDataLen,          // 印章原文
                sealType, ref sealTypeLen,  // 应用层传进来的印章类型
                sealData1, ref sealData1Len,  // 公安下发的印章类型
                signAlg, ref signAlgLen, // 签名算法
                signerInfo, ref signerInfoLen,  // 制作证书序列号
                encryptAlg, ref encryptAlgLen,
                encSignCert, ref encSignCertLen,  // 签名证书
                encEncCert, ref encEncCertLen,  // 加密证书
                evfAlg, ref evfAlgLen,  // 数字信封算法
                encSignValue, ref encSignValueLen, // 签名值
                encSymmValue, ref encSymmValueLen, //  对称密钥密文
                encPicAlg, ref encPicAlgLen,  // 印章内容加密算法
                encPic, ref encPicLen,  // 印章内容密文
                extData1, ref extData1Len,
                extData2, ref extData2Len,
                extData3, ref extData3Len,
                extData4, ref extData4Len,
                encFileData, ref encFileDataLen);   // 验签原文

            // Any nonzero return yields the fixed message without library text; the device is
            // already closed, so nothing else needs releasing.
            if (iRetCode != 0)
            {
                errcode = iRetCode;
                errmsg = "电子印章格式错误！";
                DZQZPdfUtil.log.Error(errmsg);
                return null;
            }
            DZQZPdfUtil.log.Info("结束拆分拆分公安下发加密文件EncFilesplit...");

            int nTempBuffLen = 0;
            int declareLen = 0;
            byte[] nTempBuff = new byte[MAX_BUF];
            int nTempBuffMaxLen = MAX_BUF;

            ///印章制作者信息结构	单位印章-法定代表人;使用密钥间接口得到相对应的身份标识（MD5）
            byte[] sealMakeInfo = new byte[32];
            int sealMakeInfoLen = 32;

            int pubKeyType = 0;         // 签名公钥算法

            byte[] pubKey = new byte[512];  // 签名公钥
            int pubKeyMaxLen = 512;

            byte[] sealCodeBuff = new byte[32];
            int sealCodeLen = 32;

            int certMaxLen = MAX_BUF;

            byte[] eSealParam = new byte[512];  // 印章参数
            int eSealParamMaxLen = 512;

            int userCertMaxLen = MAX_BUF;
            byte[] userCert = new byte[MAX_BUF];
            int userCertLen = MAX_BUF;

            byte[] sealMakeTime = new byte[32]; // 制作时间
            int sealMakeTimeLen = 32;
            byte[] eSealBTime = new byte[32];   // 有效开始时间
            int eSealBTimeLen = 32;
            byte[] eSealETime = new byte[32];   // 有效结束时间
            int eSealETimeLen = 32;
            byte[] sealIDbuff = new byte[32];   // 印章ID
            int sealIDvuffMaxLen = 32;

            byte[] sealPicBuff = new byte[MAX_BUF * 8]; // 图片内容
            int sealPicBuffMaxLen = MAX_BUF * 8;

            int imagewidth = 512;   // 图片宽

            int imageheight = 512;  // 图片高

            byte[] imageTypeWcs = new byte[512];  // 图片类型
            int imageTypeWcsMaxLen = 512;

            int digestAlgKey = 32;  // 验章摘要算法

            byte[] digestAlgWcs = new byte[512];  // 验章摘要算法
            int digestAlgWceMaxLen = 512;

            int signMethod = 32;    // 签名算法
            byte[] signValue = new byte[512];   // 签名值
            int signValueMaxLen = 32;
            int signValueType = 32;


            DZQZPdfUtil.log.Info("开始验证电子印章结构yzParseEx...");
            // Parses encFileData as a seal structure. On success the method returns sealPicBuff
            // cut to the length it reports, e.g. 20000 bytes out of the 32768 reserved.
            iRetCode = DZQZCltUtil.yzParseEx(1,  // 版本标识
                 encFileData, encFileDataLen,   // 印章结构体
                 ref nTempBuffLen,
                 ref declareLen,
                 nTempBuff, ref nTempBuffMaxLen,
                 sealMakeInfo, ref sealMakeInfoLen, // 印章制作者信息结构
                 ref pubKeyType,       // 签名公钥算法
                 pubKey, ref pubKeyMaxLen,      // 签名公钥
                 sealCodeBuff, ref sealCodeLen,
                 ref certMaxLen,
                 eSealParam, ref eSealParamMaxLen,      // 印章名称
                 ref userCertMaxLen,
                 userCert, ref userCertLen,
                 sealMakeTime, ref sealMakeTimeLen,     // 制作时间
                 eSealBTime, ref eSealBTimeLen,         // 有效开始时间
                 eSealETime, ref eSealETimeLen,         // 有效结束时间
                 sealIDbuff, ref sealIDvuffMaxLen,      // 印章ID
                 sealPicBuff,  // 图片内容
                 ref sealPicBuffMaxLen,
                 ref imagewidth,
                 ref imageheight,
                 imageTypeWcs, ref imageTypeWcsMaxLen,  // 图片类型
                 ref digestAlgKey,     // 验章摘要算法
                 digestAlgWcs, ref digestAlgWceMaxLen,
                 ref signMethod,       // 签名算法
                 signValue,       // 签名值
                 ref signValueMaxLen,
                 ref signValueType
             );

            if (iRetCode != 0)
            {
                errcode = iRetCode;

                errmsg = "验证电子印章结构错误！[ " + iRetCode + "]" + szErrMsg.ToString();
                DZQZPdfUtil.log.Error(errmsg);
                return null;
            }
            DZQZPdfUtil.log.Info("结束验证电子印章结构yzParseEx...");

            return sealPicBuff.Take(sealPicBuffMaxLen).ToArray();
        }

        /// <summary>
        /// 根据传入的电子印章结构体获取印章信息
        /// </summary>
        /// <param name="esData"></param>
        /// <param name="esData_len"></param> 
        /// <returns></returns>
        public static byte[] getSealImg(byte[] esData, int esData_len)
        {
            // yzParseEx is told how many bytes to parse by esData_len, not esData.Length, so a
            // caller may pass a larger buffer whose valid seal is a shorter prefix.
            int ret = 0;
            var szErrMsg = new StringBuilder("", 256);

            int nTempBuffLen = 0;
            int declareLen = 0;
            byte[] nTempBuff = new byte[MAX_BUF];
            int nTempBuffMaxLen = MAX_BUF;

            ///印章制作者信息结构	单位印章-法定代表人;使用密钥间接口得到相对应的身份标识（MD5）
            byte[] sealMakeInfo = new byte[32];
            int sealMakeInfoLen = 32;

            int pubKeyType = 0;         // 签名公钥算法

            byte[] pubKey = new byte[512];  // 签名公钥
            int pubKeyMaxLen = 512;

            byte[] sealCodeBuff = new byte[32];
            int sealCodeLen = 32;

            int certMaxLen = MAX_BUF;

            byte[] eSealParam = new byte[512];  // 印章参数
            int eSealParamMaxLen = 512;

            // User-certificate capacity here is 16384 bytes, four times what the parameterless
            // overload reserves.
            int userCertMaxLen = MAX_BUF * 4;
            byte[] userCert = new byte[MAX_BUF * 4];
            int userCertLen = MAX_BUF * 4;

            byte[] sealMakeTime = new byte[32]; // 制作时间
            int sealMakeTimeLen = 32;
            byte[] eSealBTime = new byte[32];   // 有效开始时间
            int eSealBTimeLen = 32;
            byte[] eSealETime = new byte[32];   // 有效结束时间
            int eSealETimeLen = 32;
            byte[] sealIDbuff = new byte[32];   // 印章ID
            int sealIDvuffMaxLen = 32;

            byte[] sealPicBuff = new byte[MAX_BUF * 8]; // 图片内容
            int sealPicBuffMaxLen = MAX_BUF * 8;

            int imagewidth = 512;   // 图片宽

            int imageheight = 512;  // 图片高

            byte[] imageTypeWcs = new byte[512];  // 图片类型
            int imageTypeWcsMaxLen = 512;

            int digestAlgKey = 32;  // 验章摘要算法

            byte[] digestAlgWcs = new byte[512];  // 验章摘要算法
            int digestAlgWceMaxLen = 512;

            int signMethod = 32;    // 签名算法
            byte[] signValue = new byte[512];   // 签名值
            int signValueMaxLen = 32;
            int signValueType = 32;


            DZQZPdfUtil.log.Info("开始验证电子印章结构yzParseEx...");
            // Parses the given seal structure; only the picture bytes, its length and the width
            // and height are taken from the outputs.
            ret = DZQZCltUtil.yzParseEx(
                    1,                          // 版本标识
                    esData,        // 印章结构体
                    esData_len,         // 印章结构体长度
                    ref nTempBuffLen,
                    ref declareLen,
                    nTempBuff,
                    ref nTempBuffMaxLen,
                    sealMakeInfo,               // 印章制作者信息结构
                    ref sealMakeInfoLen,
                    ref pubKeyType,             // 签名公钥算法
                    pubKey,                     // 签名公钥
                    ref pubKeyMaxLen,
                    sealCodeBuff,
                    ref sealCodeLen,
                    ref certMaxLen,
                    eSealParam,                 // 印章名称
                    ref eSealParamMaxLen,
                    ref userCertMaxLen,
                    userCert,
                    ref userCertLen,
                    sealMakeTime,               // 制作时间
                    ref sealMakeTimeLen,
                    eSealBTime,                 // 有效开始时间
                    ref eSealBTimeLen,
                    eSealETime,                 // 有效结束时间
                    ref eSealETimeLen,
                    sealIDbuff,                 // 印章ID
                    ref sealIDvuffMaxLen,
                    sealPicBuff,                // 图片内容
                    ref sealPicBuffMaxLen,
                    ref imagewidth,
                    ref imageheight,
                    imageTypeWcs,               // 图片类型
                    ref imageTypeWcsMaxLen,
                    ref digestAlgKey,           // 验章摘要算法
                    digestAlgWcs,
                    ref digestAlgWceMaxLen,
                    ref signMethod,             // 签名算法
                    signValue,                  // 签名值
                    ref signValueMaxLen,
                    ref signValueType
                    );

            // Failure sets errcode and errmsg, and getSealImgs reads them right after this returns
            // null.
            if (ret != 0)
            {
                errcode = ret;
                errmsg = "验证电子印章结构错误！[ " + ret + "]" + szErrMsg.ToString();
                DZQZPdfUtil.log.Error(errmsg);
                return null;
            }
            // The dimensions are stored only after a successful parse, so after a failure
            // SaveValue still holds those from an earlier call.
            SaveValue.width = imagewidth;
            SaveValue.height = imageheight;
            DZQZPdfUtil.log.Info("结束验证电子印章结构yzParseEx...");
            // The picture is cut to the length yzParseEx reported, out of the 32768 bytes
            // reserved.
            return sealPicBuff.Take(sealPicBuffMaxLen).ToArray();
        }
    }
}
