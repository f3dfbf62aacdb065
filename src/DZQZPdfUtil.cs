/*
 * Exposes PDF sealing, seal verification, keyword lookup and signature-field deletion to COM
 * callers. Results are not all returned directly: status, message text and Base64 output sit in
 * static fields shared by every instance, and callers read them afterwards through GetErrCode,
 * GetErrMsg and GetOutFile. So each operation must be followed by its reads before the next call,
 * because most methods reset those fields when they start. The signing methods share one path:
 * decode the Base64 seal data, get a seal image from signUtil.getSealImg or take the bytes as they
 * are, put placement and device values into the static SaveValue, and then call an iText7SignUtil
 * signing method. Verification, page-count and info methods pass an out status from iText7SignUtil
 * into the same code field.
 */
using System;
using System.IO;
using System.Text;
using DZQZ.SignBase;
using log4net;
using log4net.Config;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DZQZ
{
    /// <summary>
    /// 电子签章Demo类  
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("5318FC39-7674-4D36-B9BB-6EA42BE47D21")]
    [ProgId("Demo.DZQZPdfUtil")]
    [ComVisible(true)]
    public class DZQZPdfUtil : IDZQZInterfaceClass
    {
        /// <summary>
        /// One static logger for all instances, fetched by the name "log" from whatever log4net
        /// configuration the host process has loaded.
        /// </summary>
        public static log4net.ILog log = log4net.LogManager.GetLogger("log");
        //错误码
        public static int code = 0;
        //错误信息
        public static String msg;

        /// <summary>
        /// Base64 output of the last operation that produced a file or image. Like code and msg it
        /// is static, so two callers on different instances overwrite each other's results. It
        /// starts as null until some operation assigns it.
        /// </summary>
        public static String outfileBase64Str;

        /// <summary>
        /// Holds nothing to release, because all state lives in static fields that outlive any one
        /// instance.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// 获取执行返回值
        /// </summary>
        /// <returns>错误码 0为成功，非0为错误码</returns>
        public int GetErrCode()
        {
            // Reads the static field, so it reports the most recent call on any instance, not only
            // calls made on this object.
            return code;
        }

        /// <summary>
        /// 获取错误信息(成功返回"")
        /// </summary>
        /// <returns>错误信息(成功返回"") </returns>
        public string GetErrMsg()
        {
            // After the verify, keyword and info methods succeed, this holds their result (JSON or
            // a delimited position string) rather than an error text.
            return msg;
        }

        /// <summary>
        /// 获取结果(成功返回"")
        /// </summary>
        /// <returns>结果(成功返回"")</returns>
        public String GetOutFile()
        {
            // Fallback returned both for an empty result and after an exception.
            String value = "";
            try
            {

                // If no operation has assigned outfileBase64Str yet, or SignatureStampEx1 set it
                // to null after a failure, reading Length throws. The catch below then returns "".
                log.Info("取结果,len:" + outfileBase64Str.Length.ToString());
                // An empty string means the last operation produced no output, for example a
                // failed signing call that cleared the field at its start.
                if (outfileBase64Str.Length > 0) {
                    return outfileBase64Str;
                }
                log.Warn("outfileBase64Str为空");
                    return value;

            }
            catch (Exception ex)
            {

                // The exception status replaces whatever the previous operation left, so reading
                // GetErrCode after this reports -1 and not that operation's code.
                code = -1;
                msg = "异常:" + ex.Message;
                log.Error("msg:" + msg);
            }
            return value;
        }

        /// <summary>
        /// 获取签章服务器签章
        /// </summary>
        /// <param name="esFile">签章数据字符串</param>
        /// <param name="keyType">签章类型(1直接是图片 其他服务器签章)</param>
        /// <returns>0 成功，处理失败返回错误码</returns>
        public int GetSealImg(String esFile, int keyType)
        {
            // Clears all three shared fields first, so a failure here never leaves an earlier
            // image readable through GetOutFile.
            code = 0;
            msg = "";
            outfileBase64Str = "";

            // Invalid Base64 makes FromBase64String throw FormatException. Nothing in this method
            // catches it, so it reaches the COM caller.
            byte[] esFileData = Convert.FromBase64String(esFile);

            // The raw seal bytes are kept in SaveValue before any branch runs, in both the
            // direct-image case and the server-seal case.
            SaveValue.exSealData = esFileData;
            //处理的图片数据
            byte[] imgData = null;
            //如果传入的keyType是1
            if (keyType == 1)//直接是图片
            {
                // keyType 1 means esFile already holds image bytes. Any other value, 0 or 2 for
                // example, sends the data to getSealImg to pull the image out of the seal
                // structure.
                imgData = esFileData;
            }
            else
            {
                //签章服务器
                imgData = signUtil.getSealImg(esFileData, esFileData.Length);

                // getSealImg reports failure by returning null. Its own static errcode and errmsg
                // are copied so the caller sees the parser's reason.
                if (imgData == null)
                {
                    code = signUtil.errcode;
                    msg = signUtil.errmsg;
                    log.Error("获取签章图片失败:code:" + code.ToString() + " msg:" + msg);
                    return code;
                }
            }
            log.Info("结束获取签章图片...");
            log.Info("开始处理签章图片为背景透明...");

            // Per the surrounding log lines, the image is converted to a transparent-background
            // version before it is encoded. Both keyType paths go through this step.
            imgData = TransImageOpacity.Change(imgData);

            log.Info("结束处理签章图片为背景透明...");

            // The image is only handed back through GetOutFile. The return value carries the
            // status alone.
            outfileBase64Str = Convert.ToBase64String(imgData);
            code = 0;
            return code;
        }

        /// <summary>
        /// Empty, so no setup call is needed before the other methods.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// 获取服务器签章后盖章
        /// </summary>
        /// <param name="inthProv"></param>
        /// <param name="esFile"></param>
        /// <param name="signFile"></param>
        /// <param name="outFilePath"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="pageNum"></param>
        /// <param name="dwProvType"></param>
        /// <returns></returns>
        public int SignatureStamp(long inthProv, String esFile, String signFile, String outFilePath, int x, int y, int pageNum = 1, int dwProvType = 2050)
        {
            // The sign call below takes no coordinates, so x, y and pageNum reach it only through
            // the SaveValue fields set here before it runs.
            code = 0;
            msg = "";

            outfileBase64Str = "";
            SaveValue.x = x;
            SaveValue.y = y;
            SaveValue.pageNum = pageNum;

            log.Debug("esfile:" + esFile);
            log.Debug("signFile:" + signFile);
            log.Debug("dwProvType:" + dwProvType.ToString());
            log.Debug("outFilePath:" + outFilePath);
            log.Debug("inthProv:" + inthProv.ToString());

            // The int is cast to uint without a check, so a negative argument such as -1 is stored
            // as 4294967295.
            SaveValue.dwProvType = (uint)dwProvType;
            SaveValue.inthProv = inthProv;
            log.Debug("x:" + x.ToString() + " y:" + y.ToString() + " pageNum:" + pageNum.ToString());
            //imgFile
            log.Info("开始获取签章图片...");
            byte[] esFileData = Convert.FromBase64String(esFile);
            SaveValue.exSealData = esFileData;
            byte[] imgData = null;
            // Unlike GetSealImg, this path has no raw-image option. The seal data always goes
            // through getSealImg.
            imgData = signUtil.getSealImg(esFileData, esFileData.Length);
            if (imgData == null)
            {
                code = signUtil.errcode;
                msg = signUtil.errmsg;
                log.Error("获取签章图片失败:code:" + code.ToString() + " msg:" + msg);
                return code;
            }
            log.Info("结束获取签章图片...");

            // Only MyException is caught around signing. Any other exception type from sign leaves
            // the method without updating code or msg.
            iText7SignUtil obj = new iText7SignUtil();
            try
            {
                log.Info("开始签章sign...");
                string resMsg = "";
                if (obj.sign(signFile, outFilePath, imgData, out resMsg))
                {
                    code = 0;
                    msg = "签名成功";
                }
                else
                {
                    code = -1;
                    msg = "签名失败:" + resMsg;
                }
                log.Info("结束签章sign...");
            }
            catch (MyException ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
            }
            // Forces a full collection after every signing attempt, whether it succeeded or
            // failed, to release the large PDF and image buffers sooner.
            System.GC.Collect();
            return code;

        }
        /// <summary>
        /// Takes placement and seal data from a JSON object rather than separate arguments. The
        /// seal is read from its Seal property, and the raw JSON is also stored in
        /// SaveValue.qzList. type is passed through to signEx and is the only difference from the
        /// overload below.
        /// </summary>
        public int SignatureFileStamp(long inthProv, String signFile, String outFilePath, String qzList, int type, int dwProvType = 2050)
        {
            code = 0;
            msg = "";

            outfileBase64Str = "";
            log.Debug("signFile:" + signFile);
            log.Debug("dwProvType:" + dwProvType.ToString());
            log.Debug("outFilePath:" + outFilePath);
            log.Debug("inthProv:" + inthProv.ToString());



            // The full JSON, including the Base64 seal, is written at Debug level.
            log.Debug("qzList:" + qzList);

            SaveValue.dwProvType = (uint)dwProvType;

            signUtil.QzListClassEx qzListObject = null;
            SaveValue.inthProv = inthProv;
            try
            {
                //解析
                qzListObject = Newtonsoft.Json.JsonConvert.DeserializeObject<signUtil.QzListClassEx>(qzList);
                // The JSON text "null" deserializes to a null object and yields code -2. Malformed
                // JSON throws instead and the catch below reports -1.
                if (qzListObject == null)
                {
                    code = -2;
                    msg = "签章列表错误";
                    log.Error(msg);
                    System.GC.Collect();
                    return code;
                }
            }
            catch (Exception e)
            {
                code = -1;
                msg = "解析qzList失败:" + e.Message;
                log.Error(msg);
                System.GC.Collect();
                return code;
            }
            String yz = qzListObject.Seal;
            // The JSON is stored only after it has parsed, so an earlier parse failure leaves
            // SaveValue.qzList as the previous call set it.
            SaveValue.qzList = qzList;
            //imgFile
            log.Info("开始获取签章图片...");

            byte[] esFileData = Convert.FromBase64String(yz);
            SaveValue.exSealData = esFileData;
            byte[] imgData = null;
    

            // No keyType switch exists here either: Seal must be seal data that getSealImg can
            // read, not a plain image.
            imgData = signUtil.getSealImg(esFileData, esFileData.Length);
            if (imgData == null)
            {
                code = signUtil.errcode;
                msg = signUtil.errmsg;
                log.Error("获取签章图片失败:code:" + code.ToString() + " msg:" + msg);
                return code;
            }
            log.Info("结束获取签章图片...");

            iText7SignUtil obj = new iText7SignUtil();
            try
            {
                log.Info("开始签章sign...");
                string resMsg = "";
                // type is forwarded to signEx as its last argument. The overload below calls
                // signEx without it.
                if (obj.signEx(signFile, outFilePath, imgData, out resMsg, type))
                {
                    code = 0;
                    msg = "签名成功";
                }
                else
                {
                    code = -1;
                    msg = "签名失败:" + resMsg;
                }
                log.Info("结束签章sign...");
            }
            catch (MyException ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
            }
            System.GC.Collect();
            return code;

        }
        /// <summary>
        /// Same flow as the overload above, except that signEx is called without a type argument.
        /// </summary>
        public int SignatureFileStamp(long inthProv, String signFile, String outFilePath, String qzList, int dwProvType = 2050)
        {
            code = 0;
            msg = "";

            outfileBase64Str = "";
            log.Debug("signFile:" + signFile);
            log.Debug("dwProvType:" + dwProvType.ToString());
            log.Debug("outFilePath:" + outFilePath);
            log.Debug("inthProv:" + inthProv.ToString());
            


            log.Debug("qzList:" + qzList);

            SaveValue.dwProvType = (uint)dwProvType;

            signUtil.QzListClassEx qzListObject = null;
            SaveValue.inthProv = inthProv;
            try
            {
                //解析
                qzListObject = Newtonsoft.Json.JsonConvert.DeserializeObject<signUtil.QzListClassEx>(qzList);
                if (qzListObject == null)
                {
                    code = -2;
                    msg = "签章列表错误";
                    log.Error(msg);
                    System.GC.Collect();
                    return code;
                }
            }
            catch (Exception e)
            {
                code = -1;
                msg = "解析qzList失败:" + e.Message;
                log.Error(msg);
                System.GC.Collect();
                return code;
            }
            string yz = qzListObject.Seal;
            SaveValue.qzList = qzList;
            //imgFile
            log.Info("开始获取签章图片...");

            byte[] esFileData = Convert.FromBase64String(yz);
            SaveValue.exSealData = esFileData;
            byte[] imgData = null;

            
             imgData = signUtil.getSealImg(esFileData, esFileData.Length);
            if (imgData == null)
            {
                code = signUtil.errcode;
                msg = signUtil.errmsg;
                log.Error("获取签章图片失败:code:" + code.ToString() + " msg:" + msg);
                return code;
            }
            log.Info("结束获取签章图片...");

            iText7SignUtil obj = new iText7SignUtil();
            try
            {
                log.Info("开始签章sign...");
                string resMsg = "";
                // Success depends only on the boolean from signEx. resMsg is used just to explain
                // a failure.
                if (obj.signEx(signFile, outFilePath, imgData, out resMsg))
                {
                    code = 0;
                    msg = "签名成功";
                }
                else
                {
                    code = -1;
                    msg = "签名失败:" + resMsg;
                }
                log.Info("结束签章sign...");
            }
            catch (MyException ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
            }
            System.GC.Collect();
            return code;

        }
        /// <summary>
        /// Skips seal decoding entirely: the caller supplies finished image bytes, so
        /// SaveValue.exSealData and SaveValue.qzList keep whatever an earlier call stored.
        /// </summary>
        public int SignatureFileStamp0(long inthProv, String signFile, String outFilePath, byte[] imgfileData, int dwProvType = 2050)
        {
            code = 0;
            msg = "";

            outfileBase64Str = "";
            log.Debug("signFile:" + signFile);
            log.Debug("dwProvType:" + dwProvType.ToString());
            log.Debug("outFilePath:" + outFilePath);
            log.Debug("inthProv:" + inthProv.ToString());



            SaveValue.dwProvType = (uint)dwProvType;
            SaveValue.inthProv = inthProv;

            iText7SignUtil obj = new iText7SignUtil();
            try
            {
                log.Info("开始签章sign...");
                string resMsg = "";
                // imgfileData goes to signEx exactly as received, with no transparency processing
                // like the one GetSealImg applies.
                if (obj.signEx(signFile, outFilePath, imgfileData, out resMsg))
                {
                    code = 0;
                    msg = "签名成功";
                }
                else
                {
                    code = -1;
                    msg = "签名失败:" + resMsg;
                }
                log.Info("结束签章sign...");
            }
            catch (MyException ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
            }
            System.GC.Collect();
            return code;
        }

        /// <summary>
        /// 获取服务器签章后盖章
        /// </summary>
        /// <param name="esFile">印章base64字符串数据</param>
        /// <param name="signFile">待签章PDF base64字符串数据</param>
        /// <param name="outFilePath">签章生成PDF的文件路径</param>
        /// <param name="password"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="pageNum">签章PDF的页码</param>
        /// <param name="container">传空</param>
        /// <param name="dwProvType">上送的印章类型（1是签名版本获取图片方式，）</param>
        /// <param name="provider">传空</param>
        /// <returns></returns>
        public int SignatureStampEx(String esFile, String signFile, String outFilePath, String password, int x, int y, int pageNum = 1, String container = "", int dwProvType = 2050, String provider = "")
        {
            // Unlike the methods above, this one receives no device handle. It opens and logs in
            // to the key itself from password, container, provider and dwProvType, then closes it
            // when signing ends.
            code = 0;
            msg = "";

            outfileBase64Str = "";
            // The PIN is kept in static SaveValue after the call returns. The logging below masks
            // it.
            SaveValue.pwd = password;
            SaveValue.container = container;
            SaveValue.dwProvType = (uint)dwProvType;
            SaveValue.provider = provider;
            SaveValue.x = x;
            SaveValue.y = y;
            SaveValue.pageNum = pageNum;

            log.Debug("esfile:" + esFile);
            log.Debug("signFile:" + signFile);

            log.Debug("outFilePath:" + outFilePath);

            log.Debug("password:******");
            log.Debug("x:" + x.ToString() + " y:" + y.ToString() + " pageNum:" + pageNum.ToString());
            log.Debug("password:******");
            log.Debug("provider:" + provider);
            log.Debug("container:" + container);
            log.Debug("dwProvType:" + dwProvType.ToString());

            //imgFile
            log.Info("开始获取签章图片...");
            byte[] esFileData = Convert.FromBase64String(esFile);
            SaveValue.exSealData = esFileData;
            byte[] imgData = null;

            //如果上送的印章类型(1是签名版本获取图片方式，)
            if (dwProvType == 1)
            {
                // dwProvType has two roles here: the value 1 marks esFile as a ready image, and
                // the same number is also the provider type handed to Crypt_OpenDevice below.
                imgData = esFileData;
            }
            else
            {
                imgData = signUtil.getSealImg(esFileData, esFileData.Length);
                if (imgData == null) {
                    code = signUtil.errcode;
                    msg = signUtil.errmsg;
                    log.Error("获取签章图片失败:code:" + code.ToString() + " msg:" + msg);
                    return code;
                }
                    
            }

            log.Info("结束获取签章图片...");

            // The key is opened and logged in to here with the given PIN, container and provider.
            IntPtr hProv = IntPtr.Zero;
            // A zero return means success. Login is tried only when the open succeeded, so ret
            // ends up holding the first failing step's code.
            int ret = CryptBase.CryptoUtils.Crypt_OpenDevice(ref hProv, container, provider, (uint)dwProvType, 0);
            if (ret == 0)
            {
                ret = CryptBase.CryptoUtils.Crypt_Login(hProv, password);
            }
            // On either failure the handle, which may still be IntPtr.Zero, is closed and the
            // device error code itself becomes the status. Its text is looked up into a
            // 256-character buffer.
            if (ret != 0)
            {
                StringBuilder errMsg = new StringBuilder("", 256);
                CryptBase.CryptoUtils.Crypt_GetErrorMsg(ret, errMsg, 256);
                CryptBase.CryptoUtils.Crypt_CloseDevice(hProv);
                code = ret;
                msg = "打开或登录密码设备失败：" + errMsg.ToString();
                log.Error(msg);
                return code;
            }
            // The native handle is stored as a long, the same form the other signing methods
            // receive as inthProv.
            SaveValue.inthProv = hProv.ToInt64();

            iText7SignUtil obj = new iText7SignUtil();
            try
            {
                log.Info("开始签章sign...");
                string resMsg = "";
                // Here signFile is Base64 PDF content, not a path, and the byte-array overload of
                // sign is used.
                byte[] signFileData = Convert.FromBase64String(signFile);
                if (obj.sign(signFileData, outFilePath, imgData, out resMsg))
                {
                    code = 0;
                    msg = "签名成功";
                    // The signed PDF is read from SaveValue.outFileStream rather than returned by
                    // sign. It is encoded only on success, so a failure leaves outfileBase64Str as
                    // "".
                    outfileBase64Str = Convert.ToBase64String(SaveValue.outFileStream);
                }
                else
                {
                    code = -1;
                    msg = "签名失败:" + resMsg;
                }
                log.Info("结束签章sign...");
            }
            catch (MyException ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
            }
            finally
            {
                // The device is closed in finally, so it is released after success, after a failed
                // sign and after any exception escaping the try.
                CryptBase.CryptoUtils.Crypt_CloseDevice(hProv);
            }

            return code;

        }


        /// <summary>
        /// Applies a list of seals to one Base64 PDF in sequence, each with its own image, x, y and
        /// page. The final PDF is placed in outfileBase64Str for GetOutFile.
        /// </summary>
        public int SignatureStampEx1(String pdfFile,long inthProv,String qzList,int dwProvType = 2050,String outFilePath = "")
        {
            log.Fatal("开始签章");
            // The previous result buffers are dropped and collected before the new PDF is decoded,
            // so the old and new large arrays are not held at once.
            outfileBase64Str = null;
            SaveValue.exSealData = null;
            SaveValue.outFileStream = null;
            System.GC.Collect();
            code = 0;
            msg = "";

            outfileBase64Str = "";

            int pdfFileLen = pdfFile.Length;
            log.Debug("pdfFileLen:" + pdfFileLen.ToString());

            // Only the length is checked: Base64 text comes in groups of 4 characters, so a
            // 10-character string (10 % 4 = 2) is rejected with code 60. A length that passes can
            // still fail when decoded later.
            if (pdfFileLen % 4 != 0) {
                log.Error("外送待签章数据有误.PDF File 不是Base64字符串");
                code = 60;
                return code;
            }


            log.Debug("pdfFile:" + pdfFile);

            log.Debug("inthProv:" + inthProv.ToString());



            log.Debug("qzList:" + qzList);
            log.Debug("dwProvType:" + dwProvType.ToString());
            log.Debug("outFilePath:" + outFilePath);

            SaveValue.dwProvType = (uint)dwProvType;
            List<signUtil.QzListClass> qzListObject = null;
            SaveValue.inthProv = inthProv;
            // The certificate cache in SaveValue is cleared and its length reset to 4096 on every
            // call.
            SaveValue.keyCert = null;
            SaveValue.keyCertLen = 4096;
            try
            {
                // Caches the seal text of the previous item: the image is rebuilt only when yz
                // changes. For items with seals A, A, B, getSealImg runs twice and the second item
                // reuses the first image.
                string sourceYz = "";//上一个签章图片
                byte[] pdfFileData = null;
                byte[] nextimgData = null;

                //解析
                qzListObject = JsonNewtonsoftUtil.FromJSON<List<signUtil.QzListClass>>(qzList);
                // A JSON null or an empty array are both rejected with code 60 before any signing.
                if (qzListObject == null || qzListObject.Count == 0) {
                    log.Error("外送待签章数据有误");
                    code = 60;
                    return code;
                }


                log.Info("qzListObject数量:" + qzListObject.Count.ToString());
                foreach (var item in qzListObject) {

                    // Dropped at the start of every item so the sign call below fills it afresh.
                    SaveValue.outFileStream = null;
                    System.GC.Collect();

                    //处理 图片
                    string yz = item.yz;
                    //处理 坐标
                    String x = item.x;
                    String y = item.y;
                    String pageNum = item.pageNum;

                    log.Debug("x:" + x + " y:" + y + " pageNum:" + pageNum);

                    // int.Parse throws FormatException for values such as "12.5" or "". That type
                    // is not the MyException caught below, so such an exception leaves the method.
                    SaveValue.x = int.Parse(x);
                    SaveValue.y = int.Parse(y);
                    SaveValue.pageNum = int.Parse(pageNum);
                    //如果签章图片不等于上个签章图片
                    if (String.Compare(sourceYz, yz) != 0) {

                        log.Info("开始获取签章图片...");

                        byte[] esFileData = Convert.FromBase64String(yz);
                        SaveValue.exSealData = esFileData;
                        //如果外送类型是签章模板 dwProvType 为 1
                        if (dwProvType == 1)
                        {
                            //直接转换
                            nextimgData = esFileData;

                        }
                        else {
                            //签章模板
                            nextimgData = signUtil.getSealImg(esFileData, esFileData.Length);
                            if (nextimgData == null)
                            {
                                code = signUtil.errcode;
                                msg = signUtil.errmsg;
                                log.Error("获取签章图片失败:code:" + code.ToString() + " msg:" + msg);
                                // This early return skips the cleanup at the end of the method, so
                                // SaveValue.exSealData keeps this item's seal bytes.
                                return code;
                            }
                        }
                        




                        log.Info("结束获取签章图片...");

                        sourceYz = yz;
                    }




                    #region 按顺序处理签章
                    iText7SignUtil obj = new iText7SignUtil();
                    log.Info("开始签章sign...");
                    string resMsg = "";

                    bool b;
                    // The input PDF is decoded only for the first item. Later items get
                    // pdfFileData from the previous item's output.
                    if (pdfFileData == null)
                    {
                        pdfFileData = Convert.FromBase64String(pdfFile);
                    }
                    b = obj.sign(pdfFileData, outFilePath, nextimgData, out resMsg);

                    // code is public static. This method itself stores only 0 or -1 in it inside
                    // the loop, so the retry runs only if 666 is written into that field while
                    // obj.sign runs.
                    if (code == 666)//捕获到异常 空间不够
                    {
                        //清理
                        SaveValue.outFileStream = null;
                        System.GC.Collect();

                        log.Info("空间不够，继续签章...");
                        // The flag is cleared before the second attempt, which signs the same
                        // input bytes again.
                        SaveValue.againSign = false;
                        //重新对PDF进行签章
                        b = obj.sign(pdfFileData, outFilePath, nextimgData, out resMsg);

                        // Static fields of the external signature container are reset after the
                        // retry so the next item starts without the retry's state.
                        DZQZIExternalSignatureContainer.flag = false;
                        DZQZIExternalSignatureContainer.dzqzLen = 0;
                        DZQZIExternalSignatureContainer.dzqz = null;

                        System.GC.Collect();

                    }
                    if (b)
                    {
                        code = 0;
                        msg = "签名成功";

                        // Each seal is applied to the output of the previous one, so the seals
                        // pile up in list order. With three items, item 2 signs the bytes that
                        // item 1 produced. A failed item ends the list with code -1.
                        pdfFileData = SaveValue.outFileStream;

                        // Also cleared after a normal success so the next item does not start in
                        // retry mode.
                        SaveValue.againSign = false;

                        log.Info("SaveValue.outFileStreamlen:"+ SaveValue.outFileStream.Length.ToString());
                    }
                    else
                    {
                        code = -1;
                        msg = "签名失败:" + resMsg;
                        // Stops at the first failed item. code is then -1, so the output of items
                        // that already succeeded is discarded in the result handling below.
                        break;
                    }
                    log.Info("结束签章sign...");
                    #endregion

                }


                //处理返回值
                 if (code == 0)
                {

                    // SaveValue.outFileStream holds the last item's output, which contains every
                    // seal applied in turn.
                    outfileBase64Str = Convert.ToBase64String(SaveValue.outFileStream);
                    log.Fatal("签章成功，len:" + SaveValue.outFileStream.Length.ToString() + ",outfileBase64Str.len:"+ outfileBase64Str.Length.ToString());
                }
                else
                {
                    log.Error("签章失败"+msg);
                    // Setting null rather than "" means a later GetOutFile call throws inside its
                    // try and reports code -1.
                    outfileBase64Str = null;
                    System.GC.Collect();
                }
            }
            catch (MyException ex)
            {
                // Only MyException gets a message here. Other exception types, such as
                // FormatException from decoding, skip both this block and the cleanup below.
                code = -1;
                msg = "异常:" + ex.Message;
                log.Error(msg);
            }           

            
            // The shared buffers are cleared only after the Base64 result has been built, so
            // GetOutFile still works after this method returns.
            SaveValue.exSealData = null;
            SaveValue.outFileStream = null;
            System.GC.Collect();
            log.Fatal("结束签章");
            return code;

        }


        /// <summary>
        /// Plain int addition. In the default unchecked context an overflow wraps, so 2147483647 +
        /// 1 returns -2147483648.
        /// </summary>
        public int Summ(int a, int b)
        {
            return a + b;
        }

        /// <summary>
        /// 验证PDF签章
        /// </summary>
        /// <param name="filePath">包含签章的PDF路径</param>
        /// <returns>包含签章的PDF路径对应的验签信息</returns>
        public Tuple<int, String> VerifyStampTempEx(String filePath)
        {
            // code is passed as an out argument, so verifyPdfTmpEx sets the shared status
            // directly. This method then only overrides it when no results come back.
            code = 0;
            msg = "";
            log.Info("开始验证签章sign...");
            iText7SignUtil obj = new iText7SignUtil();
            // Item1 is the status also left in the static code field, and Item2 always holds the
            // JSON list, even when it is empty.
            List<string> verifyResults = obj.verifyPdfTmpEx(filePath, out code);
            // An empty list turns any status returned by the verifier into 650.
            if (verifyResults.Count == 0)
            {
                msg = "pdf中没有待验的章!";
                log.Error(msg);
                code = 650;
            }
            // Each verifier string becomes one JSON array element, for example two results "a" and
            // "b" give ["a","b"].
            String result = Newtonsoft.Json.JsonConvert.SerializeObject(verifyResults);
            // msg gets the JSON only on success. On a failure with results it stays "", and with
            // no results it keeps the 650 text.
            if (code == 0)
            {
                msg = result;
            }
            log.Debug("result:" + result);
            log.Info("结束验证签章sign...");
            return Tuple.Create(code, result);
        }

        /// <summary>
        /// 验证PDF签章
        /// </summary>
        /// <param name="filePath">要验证的PDF文本文件路径</param>
        /// <returns>错误码，成功时验签信息（json格式）存于错误信息中</returns>
        public int VerifyStamp(String filePath)
        {
            // Same flow as VerifyStampTempEx but calls verifyPdf and returns only the status. The
            // JSON is read afterwards through GetErrMsg.
            code = 0;
            msg = "";
            log.Info("开始验证签章sign...");
            iText7SignUtil obj = new iText7SignUtil();
            List<string> verifyResults = obj.verifyPdf(filePath, out code);
            if (verifyResults.Count == 0)
            {
                msg = "pdf中没有待验的章!";
                log.Error(msg);
                code = 650;
            }
            String result = Newtonsoft.Json.JsonConvert.SerializeObject(verifyResults);
            if (code == 0)
            {
                msg = result;
            }
            log.Debug("result:" + result);
            log.Info("结束验证签章sign...");
            return code;
        }

        /// <summary>
        /// 验证PDF签章
        /// </summary>
        /// <param name="verifyFile">要验证的PDF</param>
        /// <returns>错误码，成功时验签信息（json格式）存于错误信息中</returns>
        public int VerifyStampEx(String verifyFile)
        {
            // Same flow again with verifyPdfEx. Only the empty-result message shown to callers
            // differs, and that case logs a warning rather than an error.
            code = 0;
            msg = "";

            log.Info("开始验证签章...");
            log.Info("verifyFile:" + verifyFile);
            iText7SignUtil obj = new iText7SignUtil();
            List<string> verifyResults = obj.verifyPdfEx(verifyFile, out code);
            if (verifyResults.Count == 0)
            {
                log.Warn("pdf中没有待验的章!");
                msg = "文档中没有检索到印章信息，文件验签失败";
                code = 650;
            }
            String result = Newtonsoft.Json.JsonConvert.SerializeObject(verifyResults);
            if (code == 0)
            {
                msg = result;
            }
            log.Debug("result:" + result);
            log.Info("结束验证签章...");
            return code;
        }

        /// <summary>
        /// Finds where key occurs in a Base64 PDF and returns the positions in msg as "x,y,page,n"
        /// entries joined by "!", where n is the match's order on its page.
        /// </summary>
        public int GetKeyWordPoins(String signFile, String key) {
            code = 0;
            msg = "";

            String value = "";
            log.Info("开始获取关键字位置信息...");

            log.Debug("signFile:" + signFile);

            try
            {

                iText7SignUtil obj = new iText7SignUtil();
                byte[] fileData = Convert.FromBase64String(signFile);
                // getKeyWord writes msg through its out argument, so any text it sets replaces the
                // reset done above.
                List<TextLocal> resultList = obj.getKeyWord(fileData, key, out msg);
                // A null list means the search failed and gives -9. An empty list is not an error
                // and ends with code 0 and msg "".
                if (resultList == null)
                {
                    log.Error("msg:" + msg);
                    code = -9;
                    return code;
                }

                int keyCount = 0;
                string prepage = "";
                // n counts the matches on a page: 1, 2, 3, and 1 again on the next page.
                int pageMatchNum = 1;
                foreach (var item in resultList)
                {

                    String x = item.getX().ToString();
                    String y = item.getY().ToString();
                    String pageNum = item.getPageNum().ToString();
                    // Only the previous item's page is compared, so pages 1, 1, 2, 1 give n values
                    // 1, 2, 1, 1.
                    if (pageNum.Equals(prepage))
                    {
                        pageMatchNum = pageMatchNum + 1;
                    }
                    else
                    {
                        pageMatchNum = 1;
                    }
                    // Example: two matches on page 1 at (10,20) and (30,40) plus one on page 2 at
                    // (50,60) yield "10,20,1,1!30,40,1,2!50,60,2,1".
                    value = value + x + "," + y + "," + pageNum + "," + pageMatchNum.ToString();
                    keyCount = keyCount + 1;
                    // The separator is added after every entry except the last, so the string
                    // never ends with "!".
                    if (keyCount != resultList.Count<TextLocal>())
                    {
                        value = value + "!";
                    }
                    prepage = pageNum;
                }
                code = 0;
            }
            catch (MyException ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
                log.Error("msg:" + msg);
                return code;
            }

            log.Debug("result:" + value);
            // The position string replaces msg only after the whole loop has finished without an
            // exception.
            msg = value;
            log.Info("结束获取关键字位置信息...");
            return code;
        }

        /// <summary>
        /// The page count is returned as the status itself: a 5-page PDF returns 5, and any result
        /// of 0 or less becomes -1.
        /// </summary>
        public int GetPdfPageNumber(String pdfFile) {
            code = 0;
            msg = "";

            log.Info("开始获取PDF页码...");

            log.Debug("signFile:" + pdfFile);

            try
            {

                // Invalid Base64 throws here and is reported as -1 by the general catch below,
                // which accepts every exception type.
                byte[] fileData = Convert.FromBase64String(pdfFile);
                iText7SignUtil obj = new iText7SignUtil();
                code = obj.GetPdfPageNumber(fileData, out msg);
                if (code <= 0)
                {
                    log.Error("获取pdf页码失败");
                    msg = "获取pdf页码失败";
                    code = -1;
                }
            }
            catch (Exception ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
                log.Error("msg:" + msg);
            }

            log.Info("结束获取PDF页码...");
            return code;
        }

        public int PdfToImage(String pdfFile) {
            code = 0;
            msg = "";


            log.Info("开始pdf转图片...");

            log.Debug("signFile:" + pdfFile);

            try
            {

                MemoryStream imageStream = new MemoryStream(Convert.FromBase64String(pdfFile));


            }
            catch (Exception ex)
            {
                // Any exception, including FormatException from invalid Base64, gives -1 with the
                // exception text in msg.
                code = -1;
                msg = "异常:" + ex.Message;
                log.Error("msg:" + msg);
            }

            log.Info("结束pdf转图片...");

            return code;
        }


        /// <summary>
        /// flag 1 means pdfFile is a path and is also passed as filePath. Any other flag leaves
        /// filePath empty, so GetPdfImageInfo gets pdfFile as content. The status and msg come back
        /// together as a tuple.
        /// </summary>
        public Tuple<int, String> GetPdfInfoEx(String pdfFile,string fileName,int flag) {
            code = 0;
            msg = "";


            log.Info("开始获取pdf签章信息...");

            log.Debug("signFile:" + pdfFile);
            try
            {
                String filePath = "";
                if (flag == 1) {
                    filePath = pdfFile;
                }
                log.Info("filePath:" + filePath);
                iText7SignUtil obj = new iText7SignUtil();
                String result = obj.GetPdfImageInfo(pdfFile,out code,fileName,filePath);
                // Any nonzero status from GetPdfImageInfo is reduced to -1, so its specific value
                // is lost.
                if (code != 0)
                {
                    msg = "获取pdf签章信息失败";
                    log.Error(msg);
                    code = -1;
                }
                else
                {
                    msg = result;
                }
            }
            catch (Exception ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
                log.Error("msg:" + msg);
            }

            log.Info("结束获取pdf签章信息...");



            return Tuple.Create(code, msg);
        }


        /// <summary>
        /// 获取pdf签章信息
        /// </summary>
        /// <param name="pdfFile"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public int GetPdfInfo(String pdfFile,string fileName,int flag)
        {
            // Same as GetPdfInfoEx, but the status is returned alone and the info string is read
            // through GetErrMsg.
            code = 0;
            msg = "";


            log.Info("开始获取pdf签章信息...");

            log.Debug("signFile:" + pdfFile);

            try
            {
                String filePath = "";
                if (flag == 1)
                {
                    filePath = pdfFile;
                }
                log.Info("filePath:" + filePath);



                iText7SignUtil obj = new iText7SignUtil();
                String result = obj.GetPdfImageInfo(pdfFile, out code,fileName,filePath);
                if (code != 0)
                {
                    msg = "获取pdf签章信息失败";
                    log.Error(msg);
                    code =  -1;
                }
                else
                {
                    msg = result;
                }
            }
            catch (Exception ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
                log.Error("msg:" + msg);
            }

            log.Info("结束获取pdf签章信息...");


            return code;
        }
        
        /// <summary>
        /// Places one seal image across groups of pages. num goes to SaveValue.fgNum, and
        /// overlapNum goes directly to signPagingSealEx.
        /// </summary>
        public int SignaturePagingSealEx(long inthProv, String pdfFile, int pdfFlag, String esFile, String outFilePath, float x, float y, int num, int overlapNum, int dwProvType = 2050)
        {
            code = 0;
            msg = "";
            outfileBase64Str = "";

            log.Debug("pdfFile:" + pdfFile);
            log.Debug("pdfFlag:" + pdfFlag.ToString());
            log.Debug("dwProvType:" + dwProvType.ToString());
            log.Debug("outFilePath:" + outFilePath);
            log.Debug("inthProv:" + inthProv.ToString());
            log.Debug("x:" + x.ToString() + "y:" + y.ToString());
            log.Debug("num:" + num.ToString());
            log.Debug("overlapNum" + overlapNum.ToString());
            // For example num 3 with overlapNum 5 is rejected with code 1 before any seal parsing
            // or SaveValue change.
            if (overlapNum > num) {
                msg = string.Format("overlapNum（{0}） 不能 大于 num({1}) ",overlapNum,num);
                log.Info(msg);
                code = 1;
                return 1;
            }

            SaveValue.dwProvType = (uint)dwProvType;
            SaveValue.inthProv = inthProv;
            SaveValue.x = x;
            SaveValue.y = y;
            SaveValue.fgNum = num;

            //imgFile
            log.Info("开始获取签章图片...");

            byte[] esFileData = Convert.FromBase64String(esFile);
            SaveValue.exSealData = esFileData;
            byte[] imgData = null;

            imgData = signUtil.getSealImg(esFileData, esFileData.Length);
            if (imgData == null)
            {
                code = signUtil.errcode;
                msg = signUtil.errmsg;

                log.Error("获取签章图片失败:code:" + code.ToString() + " msg:" + msg);

                return code;
            }

            log.Info("结束获取签章图片...");

            iText7SignUtil obj = new iText7SignUtil();
            try
            {
                byte[] fileData = null;
                log.Info("开始签章sign...");

                if (pdfFlag == 1)
                {
                    // pdfFlag 1 means Base64 PDF content.
                    fileData = Convert.FromBase64String(pdfFile);
                }
                else if (pdfFlag == 2)
                {
                    // pdfFlag 2 turns the text itself into bytes using Encoding.Default, so the
                    // bytes depend on the platform's default encoding. Any other flag leaves
                    // fileData null, and pdfFlag is still passed so the signer can tell the cases
                    // apart.
                    fileData = Encoding.Default.GetBytes(pdfFile);
                }
                string resMsg = "";
                if (obj.signPagingSealEx(overlapNum, fileData, pdfFlag, outFilePath, imgData, out resMsg))
                {
                    code = 0;
                    msg = "签名成功";
                }
                else
                {
                    code = -1;
                    msg = "签名失败:" + resMsg;
                }
                log.Info("结束签章sign...");
            }
            catch (MyException ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
            }
            System.GC.Collect();
            return code;
        }

        /// <summary>
        /// 分页盖章
        /// </summary>
        /// <param name="pagingType">分页类型</param>
        /// <param name="inthProv"></param>
        /// <param name="pdfFile"></param>
        /// <param name="pdfFlag"></param>
        /// <param name="esFile"></param>
        /// <param name="outFilePath"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="num"></param>
        /// <param name="overlapNum">要显示印章的总页数</param>
        /// <param name="dwProvType"></param>
        /// <returns></returns>
        public int SignaturePagingSealEx2(int pagingType,long inthProv, String pdfFile, int pdfFlag, String esFile, String outFilePath, float x, float y, int num, int overlapNum, int dwProvType = 2050)
        {
            // Paging variant that also passes pagingType. Its only argument check is the num guard
            // below, with no comparison between overlapNum and num.
            code = 0;
            msg = "";
            outfileBase64Str = "";

            log.Debug("pdfFile:" + pdfFile);
            log.Debug("pdfFlag:" + pdfFlag.ToString());
            log.Debug("dwProvType:" + dwProvType.ToString());
            log.Debug("outFilePath:" + outFilePath);
            log.Debug("inthProv:" + inthProv.ToString());
            log.Debug("x:" + x.ToString() + "y:" + y.ToString());
            log.Debug("num:" + num.ToString());
            log.Debug("overlapNum" + overlapNum.ToString());
            log.Debug("pagingType" + pagingType.ToString());



            // Guards num, the number of pages per seal, against zero or negative values.
            if (num <= 0)
            {
                // Uses status 1, the same code the overlap check in SignaturePagingSealEx returns.
                msg = " 参数 \" 多少页显示一个印章\"  不能为 0";
                log.Info(msg);
                code = 1;
                return 1;
            }

            SaveValue.dwProvType = (uint)dwProvType;
            SaveValue.inthProv = inthProv;
            SaveValue.x = x;
            SaveValue.y = y;
            SaveValue.fgNum = num;

            //imgFile
            log.Info("开始获取签章图片...");

            byte[] esFileData = Convert.FromBase64String(esFile);
            SaveValue.exSealData = esFileData;
            byte[] imgData = null;

            imgData = signUtil.getSealImg(esFileData, esFileData.Length);
            if (imgData == null)
            {
                code = signUtil.errcode;
                msg = signUtil.errmsg;

                log.Error("获取签章图片失败:code:" + code.ToString() + " msg:" + msg);

                return code;
            }

            log.Info("结束获取签章图片...");

            iText7SignUtil obj = new iText7SignUtil();
            try
            {
                byte[] fileData = null;
                log.Info("开始签章sign...");

                if (pdfFlag == 1)
                {
                    fileData = Convert.FromBase64String(pdfFile);
                }
                else if (pdfFlag == 2)
                {
                    fileData = Encoding.Default.GetBytes(pdfFile);
                }
                string resMsg = "";
                // pagingType and overlapNum are forwarded unchanged. Their meaning is decided by
                // signPagingSealEx2.
                if (obj.signPagingSealEx2(pagingType,overlapNum, fileData, pdfFlag, outFilePath, imgData, out resMsg))
                {
                    code = 0;
                    msg = "签名成功";
                }
                else
                {
                    code = -1;
                    msg = "签名失败:" + resMsg;
                }
                log.Info("结束签章sign...");
            }
            catch (MyException ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
            }
            System.GC.Collect();
            return code;
        }



        public int SignaturePagingSeal(long inthProv, String pdfFile, int pdfFlag, String esFile, String outFilePath, float x, float y, int num, int dwProvType = 2050)
        {
            // Paging variant without an overlap count: signPagingSeal gets only the PDF data,
            // flag, output path and image, and the rest travels through SaveValue.
            code = 0;
            msg = "";
            outfileBase64Str = "";

            log.Debug("pdfFile:" + pdfFile);
            log.Debug("pdfFlag:" + pdfFlag.ToString());
            log.Debug("dwProvType:" + dwProvType.ToString());
            log.Debug("outFilePath:" + outFilePath);
            log.Debug("inthProv:" + inthProv.ToString());
            log.Debug("x:" + x.ToString() + "y:" + y.ToString());
            log.Debug("num:" + num.ToString());


            SaveValue.dwProvType = (uint)dwProvType;
            SaveValue.inthProv = inthProv;
            SaveValue.x = x;
            SaveValue.y = y;
            SaveValue.fgNum = num;

            //imgFile
            log.Info("开始获取签章图片...");

            byte[] esFileData = Convert.FromBase64String(esFile);
            SaveValue.exSealData = esFileData;
            byte[] imgData = null;

            imgData = signUtil.getSealImg(esFileData, esFileData.Length);
            if (imgData == null)
            {
                code = signUtil.errcode;
                msg = signUtil.errmsg;

                log.Error("获取签章图片失败:code:" + code.ToString() + " msg:" + msg);

                return code;
            }

            log.Info("结束获取签章图片...");

            iText7SignUtil obj = new iText7SignUtil();
            try
            {
                byte[] fileData = null;
                log.Info("开始签章sign...");

                if (pdfFlag == 1)
                {
                    fileData = Convert.FromBase64String(pdfFile);
                }
                else if (pdfFlag == 2)
                {
                    fileData = Encoding.Default.GetBytes(pdfFile);
                }
                string resMsg = "";
                // The image from getSealImg is passed as is, without the transparency step
                // GetSealImg applies.
                if (obj.signPagingSeal(fileData, pdfFlag, outFilePath, imgData, out resMsg))
                {
                    code = 0;
                    msg = "签名成功";
                }
                else
                {
                    code = -1;
                    msg = "签名失败:" + resMsg;
                }
                log.Info("结束签章sign...");
            }
            catch (MyException ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
            }
            System.GC.Collect();
            return code;
        }


        /// <summary>
        /// 删除PDF签名域
        /// </summary>
        /// <param name="pdfFile">PDF文件内容（或路径）</param>
        /// <param name="flag">类型取值: 1 pdfFile 是路径 其他 pdfFile 是流</param>
        /// <param name="signatureName">签名域名称</param>
        /// <param name="outFilePath"></param>
        /// <param name="type"></param>
        /// <returns>0:成功 非0：失败 string:结果消息</returns>
        public Tuple<int, String> DeleteSeal(String pdfFile, int flag, List<String> signatureName, String outFilePath, int type)
        {
            // The static code is reset here and takes the status of tempResult, which the caller
            // receives.
            code = 0;
            // msg stays "" on success. The result text the caller needs is in the returned tuple,
            // not in msg.
            msg = "";

            log.Info("开始删除签名域...");


            log.Debug("signFile:" + pdfFile);

            Tuple<int, string> tempResult;
            try
            {
                String filePath = "";
                // flag 1 treats pdfFile as a path and also passes it as filePath. Any other value
                // means pdfFile is content and filePath stays empty.
                if (flag == 1)
                {
                    filePath = pdfFile;
                }
                log.Info("filePath:" + filePath);


                iText7SignUtil obj = new iText7SignUtil();

                // All listed signature-field names are handled in one DeleteSeal call.
                tempResult = obj.DeleteSeal(pdfFile, signatureName, outFilePath, filePath);


                // A nonzero tuple status is copied into the static fields. On success code stays 0
                // and the tuple's message goes back to the caller untouched.
                if (tempResult.Item1 != 0)
                {
                    code = tempResult.Item1;
                    msg = tempResult.Item2;
                    log.Error(msg);
                }

            }   
            catch (Exception ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
                log.Error("msg:" + msg);

                // An exception gives two different statuses: the tuple carries 999 while the
                // static code holds -1.
                tempResult = Tuple.Create(999, msg);
            }
            
            log.Info("结束删除签名域...");
            return tempResult;
        }


        /// <summary>
        /// Single-name overload with the same flow. The type argument is accepted here but not
        /// forwarded to DeleteSeal.
        /// </summary>
        public Tuple<int, String> DeleteSeal(String pdfFile, int flag, String signatureName,String outFilePath,int type)
        {
            code = 0;
            msg = "";

            log.Info("开始删除签名域...");


            log.Debug("signFile:" + pdfFile);

            Tuple<int, string> tempResult;
            try
            {
                String filePath = "";
                if (flag == 1)
                {
                    filePath = pdfFile;
                }
                log.Info("filePath:" + filePath);


                iText7SignUtil obj = new iText7SignUtil();
                tempResult = obj.DeleteSeal(pdfFile, signatureName, outFilePath, filePath);

                if (tempResult.Item1 != 0)
                {
                    code = tempResult.Item1;
                    msg = tempResult.Item2;
                    log.Error(msg);
                }

            }
            catch (Exception ex)
            {
                code = -1;
                msg = "异常:" + ex.Message;
                log.Error("msg:" + msg);

                tempResult = Tuple.Create(999, msg);
            }

            log.Info("结束删除签名域...");
            return tempResult;
        }
        /// <summary>
        /// 內存回收
        /// </summary>
        public void ClearMemory()
        {
            // Collects, then waits for finalizers so objects they release are freed before the
            // working-set trim.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            // The Win32 call exists only on Windows NT platforms, so other platforms stop after
            // the collection.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Passing -1 as both minimum and maximum asks Windows to remove as many pages as
                // possible from the process working set.
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1));
            }
        }

        /// <summary>
        /// P/Invoke declaration for the kernel32 function used by ClearMemory. It takes the process
        /// handle and the minimum and maximum sizes as pointer-sized values.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int SetProcessWorkingSetSize(IntPtr process, IntPtr minSize, IntPtr maxSize);

    }

}
