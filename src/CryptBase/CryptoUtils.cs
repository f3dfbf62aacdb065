/*
 * Declares static P/Invoke entry points for a native cryptographic device library (Cryptlib.dll),
 * plus a few from EnDataUtil.dll and decodecert.dll, along with the algorithm, flag and key-spec
 * constants callers pass into them. A device handle comes back through Crypt_OpenDevice's ref
 * IntPtr, is passed by value to the device-bound calls, and is released with Crypt_CloseDevice.
 * The Soft*, Base64/hex, root-certificate and certificate-parsing imports take no handle at all.
 * Most outputs pair a caller-allocated byte array or StringBuilder with a length passed by ref,
 * which the native side can overwrite, so callers read the result size from that variable rather
 * than from the array's Length. Every import returns an int except Err2Str, which returns an
 * IntPtr.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DZQZ.CryptBase
{
    /// <summary>
    /// 密码设备工具类
    /// </summary>
    public class CryptoUtils
    {
        /// <summary>
        /// Sequential layout with Pack = 1 puts year in the first two bytes and the six byte fields
        /// directly after it, 8 bytes in all, with no padding inserted between them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct _DATE_TIME
        {
            ushort year;
            byte month;
            byte day;
            byte hour;
            byte min;
            byte sec;
            byte x;
        }

        /// <summary>
        /// Algorithm identifiers handed to the native calls as dwHashAlgId or dwSignAlgId.
        /// CRYPT_ALGID_SM3 and CRYPT_ALGID_GB_SM3 further down share the value 33, so the native
        /// side cannot tell those two names apart.
        /// </summary>
        public const int CRYPT_ALGID_SM2 = 16;
        public const int CRYPT_ALGID_SM3 = 33;
        public const int CRYPT_ALGID_SM2_SM3 = 23;
        public const int CRYPT_ALGID_SHA1_RSA_PKCS = 6;

        /// <summary>
        /// Symmetric mode identifiers. The SM4 pair are 1025 (0x401) and 1026 (0x402), and the SM1
        /// pair evaluate to 0x101 (257) and 0x102 (258), so within each family ECB and CBC differ
        /// only in the low two bits.
        /// </summary>
        public const int SGD_SM4_ECB = 1025;
        public const int SGD_SM4_CBC = 1026;
        public const int SGD_SM1_ECB = (0x00000100 + 0x00000001);
        public const int SGD_SM1_CBC = (0x00000100 + 0x00000002);

        /// <summary>
        /// Distinct single bits, 0x20 and 0x40, that do not overlap any of the SIGN_* bits below.
        /// </summary>
        public const int PUBKEY_CERTIFICATE = 0x20;
        public const int PUBKEY_RSA_MODULUS = 0x40;
        /// <summary>
        /// Bit flags meant to be OR'ed into a dwFlags argument. For example, SIGN_INCLUDE_DATA |
        /// SIGN_INCLUDE_CERT gives 0x03. SIGN_INCLUDE_NONE is 0 and adds no bits to whatever it is
        /// combined with.
        /// </summary>
        public const int SIGN_INCLUDE_NONE = 0x00000000;
        public const int SIGN_INCLUDE_DATA = 0x00000001;
        public const int SIGN_INCLUDE_CERT = 0x00000002;
        public const int SIGN_EXCLUDE_SIGN = 0x00000004;
        public const int SIGN_HASHED_DATA = 0x00000010;
        /// <summary>
        /// Values for the dwKeySpec parameters of the sign and verify calls: 1 or 2.
        /// </summary>
        public const int AT_KEYEXCHANGE = 1;
        public const int AT_SIGNATURE = 2;
        /// <summary>
        /// Key index constants written in hex, 0xa2 = 162 and 0xa6 = 166. The EPS imports below
        /// take their key index as a plain int.
        /// </summary>
        public const int EPST_SKEKY_IDX_AMK = 0xa2;
        public const int EPST_SKEKY_IDX_EDK = 0xa6;

        /// <summary>
        /// Each ByValTStr field is marshaled as an inline fixed 256-character buffer rather than a
        /// pointer. With the default ANSI charset and Pack = 1 the native struct is 256 + 256 + 4 =
        /// 516 bytes. Strings that do not fit are cut to the buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DeviceInfo_struct
        {
            // 设备提供商
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string pszProvider;
            // 设备卡序列号
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string pszContainer;
            // 设备类型
            public uint dwProvType;
        };

        private _DATE_TIME DATE_TIME;
        private DeviceInfo_struct DeviceInfo;
        /// <summary>
        /// Single-bit verification options that can be combined; asking for both the signature and
        /// the time-validity check gives 0x03.
        /// </summary>
        public const int CERT_VERIFY_SIGNATURE_FLAG = 0x00000001;
        public const int CERT_VERIFY_TIME_VALIDITY_FLAG = 0x00000002;
        /// <summary>
        /// Same numeric id as CRYPT_ALGID_SM3 above; either name sends 33 to the native code.
        /// </summary>
        public const int CRYPT_ALGID_GB_SM3 = 33;	// 旧版国密SM3算法
        public const int CRYPT_ALGID_GB_SHA1 = 34;

        /// <summary>
        /// 打开设备
        /// </summary>
        /// <param name="phProv"></param>
        /// <param name="pszContainer"></param>
        /// <param name="pszProvider"></param>
        /// <param name="dwProvType"></param>
        /// <param name="dwFlags"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_OpenDevice(
            ref IntPtr phProv,
            [MarshalAs(UnmanagedType.LPStr)] string pszContainer,
            [MarshalAs(UnmanagedType.LPStr)] string pszProvider,
            UInt32 dwProvType,
            UInt32 dwFlags
        );

        /// <summary>
        /// Takes the handle by value, so it cannot clear the caller's IntPtr. The caller's variable
        /// still holds the old value after the call returns.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_CloseDevice(IntPtr hProv);

        /// <summary>
        /// 读取证书
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="dwCertNum"></param>
        /// <param name="pbCert"></param>
        /// <param name="pcbCert"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_ReadCert(
            IntPtr hProv,
            int dwCertNum,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbCert,
            ref int pcbCert
        );

        /// <summary>
        /// 获取公钥
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="dwKeySpec"></param>
        /// <param name="pbPubKey"></param>
        /// <param name="pcbPubKey"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_ReadPublicKey(
            IntPtr hProv,
            int dwKeySpec,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbPubKey,
            ref int pcbPubKey
        );

        /// <summary>
        /// cbData travels separately from pbData, so the hash can cover just a prefix of the array.
        /// Because the marshaler passes only a pointer with no bounds, cbData must not exceed
        /// pbData.Length. pcbHash goes in by ref and may come back holding the digest length
        /// actually written.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_Hash(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
            int cbData,
            int dwHashAlgId,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbHash,
            ref int pcbHash);

        /// <summary>
        /// 签名
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="pbData"></param>
        /// <param name="cbData"></param>
        /// <param name="dwSignAlgId"></param>
        /// <param name="dwKeySpec"></param>
        /// <param name="pbSignature"></param>
        /// <param name="pcbSignature"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_Sign(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
            int cbData,
            int dwSignAlgId,
            int dwKeySpec,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbSignature,
            ref int pcbSignature
        );

        /// <summary>
        /// Same shape as Crypt_Sign, except the input is an already computed digest (pbHash/cbHash)
        /// rather than raw data. The signature buffer and its ref length behave the same way in
        /// both.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_SignHash(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbHash,
            int cbHash,
            int dwSignAlgId,
            int dwKeySpec,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbSignature,
            ref int pcbSignature
        );

        /// <summary>
        /// 验签
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="pbData"></param>
        /// <param name="cbData"></param>
        /// <param name="dwSignAlgId"></param>
        /// <param name="dwKeySpec"></param>
        /// <param name="pbSignature"></param>
        /// <param name="cbSignature"></param>
        /// <param name="pbPubKeyInfo"></param>
        /// <param name="cbPubKeyInfo"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_VerifySign(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
            int cbData,
            int dwSignAlgId,
            int dwKeySpec,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbSignature,
            int cbSignature,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbPubKeyInfo,
            int cbPubKeyInfo
        );

        /// <summary>
        /// The password is converted to a null-terminated ANSI buffer for the duration of the call.
        /// The int result is the only indication of whether the login succeeded.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_Login(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPStr)] string pPwd
        );

        /// <summary>
        /// Takes only the handle; it does not close the device, which stays open until
        /// Crypt_CloseDevice.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_Logout(
            IntPtr hProv
        );

        /// <summary>
        /// The marshaler hands the native side a buffer sized from the StringBuilder's capacity,
        /// but nBufLen is passed by value and is not derived from it. The caller must keep the two
        /// consistent, for example new StringBuilder(256) with nBufLen = 256, or the native code
        /// may write past the buffer it was given.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_GetErrorMsg(
            int nErrCode,
            [In, Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder pszError,
            int nBufLen
        );

        /// <summary>
        /// 数字签名 - 验证签名报文
        /// </summary>
        /// <param name="pbSignedData"></param>
        /// <param name="cbSignedData"></param>
        /// <param name="dwFlags"></param>
        /// <param name="pbData"></param>
        /// <param name="cbData"></param>
        /// <param name="pbCert"></param>
        /// <param name="cbCert"></param>
        /// <param name="rootCertList"></param>
        /// <param name="pbOutCert"></param>
        /// <param name="pcbOutCert"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_SoftVerifySignedData(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbSignedData,
            int cbSignedData,
            int dwFlags,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
            int cbData,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbCert,
            int cbCert,
            ref RootCertList rootCertList,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutCert,
            ref int pcbOutCert
        );

        /// <summary>
        /// Passes the same three pieces as RootCertList (a count, the root certificate bytes and an
        /// int array of lengths), but as ordinary arguments and managed arrays. The marshaler pins
        /// those arrays for the call, so no manual pinning is needed here, unlike the RootCertList
        /// variant above.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_SoftVerifySignedDataEx(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbSignedData,
            int cbSignedData,
            int dwFlags,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
            int cbData,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbCert,
            int cbCert,
            int pathLength,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pRootCert,
            [MarshalAs(UnmanagedType.LPArray)] int[] pRootCertLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutCert,
            ref int pcbOutCert
        );

        /// <summary>
        /// 数字签名 - 对数据进行签名
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="pbData"></param>
        /// <param name="cbData"></param>
        /// <param name="dwSignAlgId"></param>
        /// <param name="signTime"></param>
        /// <param name="dwFlags"></param>
        /// <param name="pbSignedData"></param>
        /// <param name="pcbSignedData"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_SignData(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
            int cbData,
            int dwSignAlgId,
            [MarshalAs(UnmanagedType.LPStr)] string signTime,
            int dwFlags,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbSignedData,
            ref int pcbSignedData
        );

        /// <summary>
        /// 数字签名 - 校验签名报文
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="pbSignedData"></param>
        /// <param name="cbSignedData"></param>
        /// <param name="dwFlags"></param>
        /// <param name="pbData"></param>
        /// <param name="cbData"></param>
        /// <param name="pbCert"></param>
        /// <param name="cbCert"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_VerifySignedData(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbSignedData,
            int cbSignedData,
            int dwFlags,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
            int cbData,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbCert,
            int cbCert
        );

        /// <summary>
        /// 数字信封 - 生成数字信封消息
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="pbData"></param>
        /// <param name="cbData"></param>
        /// <param name="dwEncAlgId"></param>
        /// <param name="pbRecipientCert"></param>
        /// <param name="cbRecipientCert"></param>
        /// <param name="dwSignAlgId"></param>
        /// <param name="signTime"></param>
        /// <param name="dwFlags"></param>
        /// <param name="pbEnvelopedData"></param>
        /// <param name="pcbEnvelopedData"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_EnvelopData(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
            int cbData,
            int dwEncAlgId,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbRecipientCert,
            int cbRecipientCert,
            int dwSignAlgId,
            [MarshalAs(UnmanagedType.LPStr)] string signTime,
            int dwFlags,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbEnvelopedData,
            ref int pcbEnvelopedData
        );

        /// <summary>
        /// 数字信封 - 验证数字信封数据
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="pbEnvelopedData"></param>
        /// <param name="cbEnvelopedData"></param>
        /// <param name="pbEncedData"></param>
        /// <param name="cbEncedData"></param>
        /// <param name="pbCert"></param>
        /// <param name="cbCert"></param>
        /// <param name="pbData"></param>
        /// <param name="pcbData"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_VerifyEnvelopedData(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbEnvelopedData,
            int cbEnvelopedData,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbEncedData,
            int cbEncedData,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbCert,
            int cbCert,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
            ref int pcbData
        );

        /// <summary>
        /// SSL基础通信面 - 客户端产生SSL通信协商包
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="dwFlags">参考宏定义</param>
        /// <param name="pbClientHello"></param>
        /// <param name="pcbClientHello"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_ClientHello(
            IntPtr hProv,
            int dwFlags,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbClientHello,
            ref int pcbClientHello
        );

        /// <summary>
        /// SSL基础通信面 - 客户端产生SSL协商认证包
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="pbServerHello"></param>
        /// <param name="cbServerHello"></param>
        /// <param name="pbClientAuth"></param>
        /// <param name="pcbClientAuth"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_ClientAuth(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbServerHello,
            int cbServerHello,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbClientAuth,
            ref int pcbClientAuth
        );

        /// <summary>
        /// 字节转Base64字符串
        /// </summary>
        /// <param name="pbBinary"></param>
        /// <param name="cbBinary"></param>
        /// <param name="dwFlags"></param>
        /// <param name="pszString"></param>
        /// <param name="pcchString"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_BinaryToBase64String(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbBinary,
            int cbBinary,
            int dwFlags,
            [In, Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder pszString,
            ref int pcchString
        );

        /// <summary>
        /// cchString is passed explicitly alongside the string. Standard Base64 decodes every 4
        /// characters into at most 3 bytes, so an 8-character input needs a pbBinary of at most 6
        /// bytes. pcbBinary may be rewritten with the decoded size.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_Base64StringToBinary(
            [MarshalAs(UnmanagedType.LPStr)] string pszString,
            int cchString,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbBinary,
            ref int pcbBinary
        );

        /// <summary>
        /// 16进制转字节
        /// </summary>
        /// <param name="pszString"></param>
        /// <param name="cchString"></param>
        /// <param name="pbBinary"></param>
        /// <param name="pcbBinary"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_HexStringToBinary(
           [MarshalAs(UnmanagedType.LPStr)] string pszString,
           int cchString,
           [MarshalAs(UnmanagedType.LPArray)] byte[] pbBinary,
           ref int pcbBinary
        );

        /// <summary>
        /// Each input byte becomes at least two hex characters, so 16 bytes need a StringBuilder of
        /// 32 characters plus room for the terminator. pcchString is passed by ref and may be
        /// updated with the written length.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_BinaryToHexString(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbBinary,
            int cbBinary,
            int dwFlags,
            [In, Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder pszString,
            ref int pcchString
        );

        /// <summary>
        /// Both PIN strings are marshaled as null-terminated ANSI text and the operation is bound
        /// to the given device handle.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_ChangePin(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPStr)] string pOldPwd,
            [MarshalAs(UnmanagedType.LPStr)] string pNewPwd
        );

        /// <summary>
        /// Unlike every other import here, this returns an IntPtr instead of an int status, while
        /// the text is written into pBuf with its length passed by ref. The marshaler does not free
        /// memory behind a returned IntPtr, and the IntPtr itself implies no ownership.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr Err2Str
        (
            int nErr,
            [In, Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder pBuf,
            ref int nBuflen
        );

        /// <summary>
        /// 读取设备中密钥索引对应的印章数据
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="ulKeyIndex"></param>
        /// <param name="ulKeyAlgId"></param>
        /// <param name="pbData"></param>
        /// <param name="pcbDataLen"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_EPS_ReadESealData(
            IntPtr hProv,
            int ulKeyIndex,
            int ulKeyAlgId,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
            ref int pcbDataLen
        );
        /// <summary>
        /// 根据产品提供的参数使用SM4算法加密
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="ulKeyIndex"></param>
        /// <param name="ulAlgId"></param>
        /// <param name="pbIVData"></param>
        /// <param name="ulIVLen"></param>
        /// <param name="DivCount"></param>
        /// <param name="pbDivComponent"></param>
        /// <param name="ulDivComponentLen"></param>
        /// <param name="pbInputData"></param>
        /// <param name="ulInputLen"></param>
        /// <param name="pbOutputData"></param>
        /// <param name="pulOutputDataLen"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_EPS_Encrypt(
            IntPtr hProv,
            int ulKeyIndex,
            int ulAlgId,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbIVData,
            int ulIVLen,
            int DivCount,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbDivComponent,
            int ulDivComponentLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbInputData,
            int ulInputLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutputData,
            ref int pulOutputDataLen
        );

        /// <summary>
        /// 根据产品提供的参数使用SM4算法解密
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="ulKeyIndex"></param>
        /// <param name="pbIVData"></param>
        /// <param name="ulIVLen"></param>
        /// <param name="DivCount"></param>
        /// <param name="pbDivComponent"></param>
        /// <param name="ulDivComponentLen"></param>
        /// <param name="pbInputData"></param>
        /// <param name="ulInputLen"></param>
        /// <param name="pbOutputData"></param>
        /// <param name="pulOutputDataLen"></param>
        /// <returns></returns>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_EPS_Decrypt(
            IntPtr hProv,
            int ulKeyIndex,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbIVData,
            int ulIVLen,
            int DivCount,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbDivComponent,
            int ulDivComponentLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbInputData,
            int ulInputLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutputData,
            ref int pulOutputDataLen
        );

        /// <summary>
        /// Reads a named file through the device handle into pbuf. The name is sent as ANSI text,
        /// and pcbuf is passed by ref so the native side can report the byte count read.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_Readfile(
            IntPtr hProv,
            [MarshalAs(UnmanagedType.LPStr)] string szFileName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbuf,
            ref int pcbuf
        );

        /// <summary>
        /// deDataLength is a C# long, 8 bytes, so it matches a 64-bit integer on the native side,
        /// unlike the 32-bit int lengths used by the other imports. The caller reads the decrypted
        /// length from it after the call.
        /// </summary>
        [DllImport("EnDataUtil.dll", CharSet = CharSet.Ansi)]
        public static extern int SM4DeData(
            [MarshalAs(UnmanagedType.LPArray)] byte[] enData,
            int enDataLength,
            [MarshalAs(UnmanagedType.LPArray)] byte[] deData,
            ref long deDataLength
        );

        /// <summary>
        /// usestdout is a plain int rather than bool, so its value reaches the native side
        /// unchanged without any bool marshaling rules applied.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int SetDebugInfo(
            int level,
            [MarshalAs(UnmanagedType.LPStr)] string pfilename,
            int usestdout
        );

        /// <summary>
        /// Identical to Crypt_VerifySign minus the hProv argument, so a signature can be checked
        /// against supplied public-key bytes without opening a device first.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_SoftVerifySign(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
            int cbData,
            int dwSignAlgId,
            int dwKeySpec,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbSignature,
            int cbSignature,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbPubKeyInfo,
            int cbPubKeyInfo
        );

        /// <summary>
        /// Takes no handle and returns only a status, so nothing in this class records which root
        /// certificates have been added.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_AddRootCert(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pCACert,
            int cbCACert
        );

        /// <summary>
        /// Handle-free check of a single encoded certificate; dwFlags is an int that the
        /// CERT_VERIFY_* bits can fill, for example 0x03 for both.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int Crypt_VerifyCertValidityEx(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbCert,
            int cbCert,
            int dwFlags
        );

        /// <summary>
        /// Handle-free file read: the path is sent as ANSI text, and plen is passed by ref so the
        /// native side can report how many bytes it placed in buf.
        /// </summary>
        [DllImport("Cryptlib.dll", CharSet = CharSet.Ansi)]
        public static extern int ReadBinFile(
            [MarshalAs(UnmanagedType.LPStr)] string fname,
            [MarshalAs(UnmanagedType.LPArray)] byte[] buf,
            ref int plen
        );

        /// <summary>
        /// Splits one certificate into two caller-supplied outputs, TBSCer and sign_result, each
        /// with its own length passed by ref. Both lengths need checking after the call, and each
        /// buffer must be allocated before calling.
        /// </summary>
        [DllImport("decodecert.dll", CharSet = CharSet.Ansi)]
        public static extern int CerExpand(
            [MarshalAs(UnmanagedType.LPArray)] byte[] cer,
            [MarshalAs(UnmanagedType.LPArray)] byte[] TBSCer,
            ref int TBSCerLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] sign_result,
            ref int sign_resultlen
        );

        /// <summary>
        /// Receives only the array and no length argument, so its result depends entirely on the
        /// bytes the array contains.
        /// </summary>
        [DllImport("decodecert.dll", CharSet = CharSet.Ansi)]
        public static extern int getcertlen(
            [MarshalAs(UnmanagedType.LPArray)] byte[] cert
        );

        /// <summary>
        /// Parameter order differs from the other imports, with the length (CertLen) placed before
        /// the array. CertInfoNo selects the item, and IntOutData and OutDataLen are both passed by
        /// ref alongside the CertInfo buffer.
        /// </summary>
        [DllImport("decodecert.dll", CharSet = CharSet.Ansi)]
        public static extern int GetCertInfo(
            int CertLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] Cert,
            int CertInfoNo,
            ref int IntOutData,
            ref int OutDataLen,
            [MarshalAs(UnmanagedType.LPArray)] byte[] CertInfo
        );

        /// <summary>
        /// This struct is passed by ref to Crypt_SoftVerifySignedData. It holds a count, a pointer
        /// to the root certificates' bytes and a pointer to an int array of their lengths, both
        /// pinned by the caller.
        /// </summary>
        public struct RootCertList
        {
            /// <summary>
            /// No StructLayout attribute, but C# structs default to sequential layout. An int
            /// followed by two IntPtr fields is 12 bytes in a 32-bit process and 16 bytes in a
            /// 64-bit one, where 4 padding bytes follow this field.
            /// </summary>
            public int pathLength;
            /// <summary>
            /// Raw address passed straight through; the bytes it points to must remain pinned, for
            /// example with GCHandle.Alloc(..., GCHandleType.Pinned), until
            /// Crypt_SoftVerifySignedData returns.
            /// </summary>
            public IntPtr pRootCert;
            /// <summary>
            /// Points to an array of 4-byte ints holding the root certificate lengths; it has the
            /// same pinning requirement as pRootCert.
            /// </summary>
            public IntPtr pRootCertLen;
        }
    }
}
