/*
 * Declares P/Invoke bindings into the native DZQZclt.dll for parsing and splitting seal data,
 * building and parsing signed data, splitting an encrypted file and measuring embedded parts. Each
 * binding returns an int status, and Sign in DZQZIExternalSignatureContainer treats any nonzero
 * status as failure. Results go into byte arrays the caller allocates, each paired with a ref int
 * length. Sign sets each length to its buffer's capacity before the call and afterwards uses the
 * returned length as the byte count.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;



namespace DZQZ.SignBase
{
    /// <summary>
    /// Holds only static extern declarations. Each EntryPoint names the exported symbol, so a C#
    /// name such as YzParse can differ in case from the native yzParse.
    /// </summary>
    class DZQZCltUtil
    {

        /// <summary>
        /// Parses esInData into the listed fields. Unlike yzParseEx, it has no paired length for
        /// head_ID, head_Vid, out_esID, pro_name, the three dates or pic_type.
        /// </summary>
        [DllImport("DZQZclt.dll", EntryPoint = "yzParse", CharSet = CharSet.Ansi)]
        public static extern int YzParse( int GMorGB, byte[] esInData, int esInDataLen,
          ref int cipher_choice, ref int format_choice, byte[] rootCert, ref int rootCertLen,
          byte[] head_ID, ref int head_version, byte[] head_Vid,
          byte[] out_esID, ref int pro_type, byte[] pro_name,
          ref int pro_certListType, byte[] pro_certList, ref int pro_certListLen,
          byte[] pro_createDate, byte[] pro_validStart, byte[] pro_validEnd,
          byte[] pic_type, byte[] pic_data, ref int pic_dataLen,
          ref int pic_width, ref int pic_height, byte[] cust_smuInfo, ref int cust_smuInfoLen,
          ref int cust_smuInfoFF, byte[] cust_shuEthnicMinoritiesName, ref int cust_shuEthnicMinoritiesNameLen,
          ref int cust_shuEthnicMinoritiesNameFF, byte[] cust_shuEnglishName, ref int cust_shuEnglishNameLen,
          ref int cust_shuEnglishNameFF);

        /// <summary>
        /// This is the variant Sign calls. Sign passes 1 for GMorGB and sets every length to its
        /// buffer size. Afterwards it reads only pro_certList and pro_certListLen, which it uses to
        /// match the key certificate against the seal's certificate list.
        /// </summary>
        [DllImport("DZQZclt.dll", EntryPoint = "yzParseEx", CharSet = CharSet.Ansi)]
        public static extern int yzParseEx(int GMorGB, byte[] esInData, int esInDataLen,
          ref int cipher_choice, ref int format_choice, byte[] rootCert, ref int rootCertLen, /* parase_needed */
          byte[] head_ID, ref int head_IDLen, ref int head_version, byte[] head_Vid, ref int head_VidLen, byte[] out_esID, /* parase_needed */
          ref int out_esIDLen, ref int pro_type, byte[] pro_name, ref int pro_nameLen, ref int pro_certListType, /* parase_needed */
          byte[] pro_certList, ref int pro_certListLen, byte[] pro_createDate, ref int pro_createDateLen, byte[] pro_validStart, /* parase_needed */
          ref int pro_validStartLen, byte[] pro_validEnd, ref int pro_validEndLen, byte[] pic_type, ref int pic_typeLen, /* parase_needed */
          byte[] pic_data, ref int pic_dataLen, ref int pic_width, ref int pic_height, byte[] cust_smuInfo, /* parase_needed */
          ref int cust_smuInfoLen, ref int cust_smuInfoFF, byte[] cust_shuEthnicMinoritiesName, ref int cust_shuEthnicMinoritiesNameLen, ref int cust_shuEthnicMinoritiesNameFF,/* parase_needed */
    byte[] cust_shuEnglishName, ref int cust_shuEnglishNameLen, ref int cust_shuEnglishNameFF);                                                                                                         /* parase_needed */

        /// <summary>
        /// Splits cer into a root certificate, a to-be-signed part, signal, sign_result and
        /// format_choice, each returned through a buffer and a ref length.
        /// </summary>
        [DllImport("DZQZclt.dll", EntryPoint = "yzSplit", CharSet = CharSet.Ansi)]
        public static extern int YzSplit(int GMorGB, byte[] cer, int cer_len, byte[] dzyzRootCer, ref int dzyzRootCer_len, byte[] TBSCer,
            ref int TBSCer_len, byte[] signal, ref int signal_len, byte[] sign_result, ref int sign_resultlen,
            ref int format_choice);

        /// <summary>
        /// Builds to-be-signed data into outValue from version, the seal, a time string, a data
        /// hash, propertyInfo and extDatas. GeneralizedTime is a .NET string, which CharSet.Ansi
        /// marshals as a null-terminated ANSI char pointer; its length is passed separately.
        /// </summary>
        [DllImport("DZQZclt.dll", EntryPoint = "qzMakeTbsData", CharSet = CharSet.Ansi)]
        public static extern int  QzMakeTbsData(int version, byte[] eseal, int esealLen, string GeneralizedTime, int GeneralizedTimeLen,
           byte[] dataHash, int dataHashLen, byte[] propertyInfo, int propertyInfoLen, byte[] extDatas, int extDatasLen,
           byte[] outValue, ref int out_len);

        /// <summary>
        /// Combines to-be-signed data, a certificate, a signature value and an optional timestamp
        /// into outValue. Sign passes format_choice 16, signalgid 27 and a timeStamplen of 0.
        /// </summary>
        [DllImport("DZQZclt.dll", EntryPoint = "qzMake", CharSet = CharSet.Ansi)]
        public static extern int QzMake(int format_choice, byte[] tbscert, int tbscertlen, byte[] dzyzCer, int dzyzCer_len, int signalgid, byte[] signaturevalue, int signlen,
            byte[] timeStamp, int timeStamplen, byte[] outValue, ref int outlen);

        /// <summary>
        /// Parses qzInData into cipher and format choices plus the same pieces that QzMakeTbsData
        /// and QzMake take as input, each through a buffer and a ref length.
        /// </summary>
        [DllImport("DZQZclt.dll", EntryPoint = "qzParse", CharSet = CharSet.Ansi)]
        public static extern int QzParse(byte[] qzInData, int qzInDataLen, ref int out_cipher_choice, ref int out_format_choice, byte[] out_dzyzSelfCert, ref int out_dzyzSelfCertLen,
            byte[] out_timeStamp, ref int out_timeStamplen, ref int version, byte[] eseal, ref int esealLen, byte[] GeneralizedTime, ref int GeneralizedTimeLen,
            byte[] dataHash, ref int dataHashLen, byte[] propertyInfo, ref int propertyInfoLen, byte[] extDatas, ref int extDatasLen);

        /// <summary>
        /// Splits cer into to-be-signed data, a self certificate, signal, sign_result and a
        /// timestamp. It takes no GMorGB selector, unlike YzSplit.
        /// </summary>
        [DllImport("DZQZclt.dll", EntryPoint = "qzSplit", CharSet = CharSet.Ansi)]
        public static extern int QzSplit(byte[] cer, int cer_len, byte[] TBSCer, ref int TBSCer_len, byte[] dzyzSelfCer, ref int dzyzSelfCer_len,
            byte[] signal, ref int signal_len, byte[] sign_result, ref int sign_resultlen, byte[] timeStamp, ref int timeStamplen,
            ref int format_choice);

        /// <summary>
        /// Splits efFromGA into a device code, a series of text fields and esData, each returned
        /// through a byte buffer and a ref length.
        /// </summary>
        [DllImport("DZQZclt.dll", EntryPoint = "EncFilesplit", CharSet = CharSet.Ansi)]
        public static extern int EncFilesplit(byte[] efFromGA, int efFromGA_len, byte[] deviceCode, ref int deviceCode_len, byte[] yzmc, ref int yzmc_len,
                byte[] yzbm, ref int yzbm_len, byte[] yzzzdwbm, ref int yzzzdwbm_len, byte[] yzlxdm, ref int yzlxdm_len,
                byte[] jbr_xm, ref int jbr_xm_len, byte[] jbr_zjlx, ref int jbr_zjlx_len, byte[] jbr_zjhm, ref int jbr_zjhm_len,
                byte[] zzrq, ref int zzrq_len, byte[] yzsydw_dwmc, ref int yzsydw_dwmc_len, byte[] yzsydw_dwssmzwzmc, ref int yzsydw_dwssmzwzmc_len,
                byte[] yzsydw_dwywmc, ref int yzsydw_dwywmc_len, byte[] yzzzdw_dwmc, ref int yzzzdw_dwmc_len, byte[] yzzzdw_dwssmzwzmc, ref int yzzzdw_dwssmzwzmc_len,
                byte[] yzzzdw_dwywmc, ref int yzzzdw_dwywmc_len, byte[] yzsydw_tyshxydm, ref int yzsydw_tyshxydm_len, byte[] esData, ref int esData_len);


        /**
         * esInData：电子印章数据
         * esInDataLen：电子印章数据长度
            rootCertLen：获得【根证书】需要截取的长度
            pro_certListLen：获得【公证书】需要截取的长度
             pic_dataLen：获得【印章图片】需要截取的长度
         * */
        [DllImport("DZQZclt.dll", EntryPoint = "yzgetESPartLen", CharSet = CharSet.Ansi)]
        public static extern  int yzgetESPartLen(int GMorGB, byte[] esInData, int esInDataLen, ref int rootCertLen, ref int pro_certListLen, ref int pic_dataLen);


        /// <summary>
        /// Reports only the sizes of three parts of qzInData, through esSealLen, extDatasLen and
        /// esOwnerCertLen, without returning the parts themselves.
        /// </summary>
        [DllImport("DZQZclt.dll", EntryPoint = "qzgetStampPartLen", CharSet = CharSet.Ansi)]
        public static extern int qzgetStampPartLen(byte[] qzInData, int qzInDataLen, ref int esSealLen, ref int extDatasLen, ref int esOwnerCertLen);

    }
}
