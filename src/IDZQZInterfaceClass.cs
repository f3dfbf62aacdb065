/*
 * Defines the COM-visible contract for PDF stamping, stamp verification and PDF inspection, with a
 * fixed interface GUID and explicit DispIds. Late-bound callers reach each method by number. Most
 * members return an int, while GetErrCode and GetErrMsg expose an error code and message
 * separately.
 */
using DZQZ.CryptBase;
using System;
using System.Runtime.InteropServices;

namespace DZQZ
{
    /// <summary>
    /// The fixed GUID is the identity COM clients bind to, so changing it disconnects clients
    /// registered against this interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("FDBF5DDA-E1BD-41CE-844C-6977A0652EA5")] // 接口 GUID
    public interface IDZQZInterfaceClass
    {
        void Initialize();//初始化-登陆
        void Dispose();//释放资源
        /// <summary>
        /// Explicit DispIds let late-bound callers invoke methods by number; reusing or renumbering
        /// one changes which method an existing script calls.
        /// </summary>
        [DispId(1)]
        int SignatureStamp(Int64 inthProv, String esFile,String signFile, string outFilePath, int x, int y, int pageNum = 1, int dwProvType = 2050);//签章-旧版PDF盖章
        [DispId(2)]
        int VerifyStamp(string filePath);//验证-旧版PDF验章
        [DispId(3)]
        int GetErrCode();//获取错误代码

        [DispId(4)]
        string GetErrMsg();//获取错误消息
        [DispId(5)]
        int SignatureStampEx(String esFile, String signFile, string outFilePath, string password, int x, int y, int pageNum = 1, string container = "", int dwProvType = 2050, string provider = "");//签章-旧版PDF盖章-参数增加ukey密码

        [DispId(6)]
        string GetOutFile();//获取ES文件-图片或ukey内文件
        [DispId(7)]
        int VerifyStampEx(string verifyFile);//验证-旧版PDF验章
        [DispId(8)]
        int GetSealImg(string esFile, int keyType);//获取图片
        [DispId(9)]
        int GetKeyWordPoins(string signFile, string key);//获取关键字坐标，用于定位


        /// <summary>
        /// The device handle arrives as Int64 so that an IntPtr from either a 32-bit or a 64-bit
        /// process fits without truncation.
        /// </summary>
        [DispId(10)]
        int SignatureStampEx1(String esFile, Int64 inthProv, string qzList, int dwProvType = 2050, string outFilePath = "");//签章-旧版PDF盖印章图片


        [DispId(11)]
        int GetPdfPageNumber(string pdfFile);//获取pdf页数
        [DispId(12)]
        int PdfToImage(string pdfFile);//pdf转成图片
        [DispId(13)]
        int GetPdfInfo(string pdfFile, string fileName, int flag);//解析pdf

        [DispId(14)]
        void ClearMemory();//释放内存

        [DispId(15)]
        int SignatureFileStamp(Int64 inthProv, String signFile, string outFilePath, String qzList, int dwProvType = 2050);//文件盖章


        [DispId(16)]
        int SignaturePagingSeal(Int64 inthProv, String pdfFile,int pdfFlag, String esFile, string outFilePath, float x, float y,int num, int dwProvType = 2050);//对应骑缝章
        }
}
