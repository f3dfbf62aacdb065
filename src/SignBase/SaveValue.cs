/*
 * Holds shared mutable state as public static fields: seal data buffers, provider settings, PDF
 * placement, signing output and verification buffers. Any code can read or write them, and values
 * persist until reassigned.
 */
namespace DZQZ.SignBase
{
    public static class SaveValue
    {

        public static string qzList;

        //印章信息
        public static string pwd = "";//锁
        public const int SEAL_LEN = 40960;
        public static byte[] sealData = new byte[SEAL_LEN];
        /// <summary>
        /// Starts equal to the full 40960-byte buffer capacity.
        /// </summary>
        public static int sealDataLen = SEAL_LEN;//印章数据包长度
        public static string container = "";//容器

        //附属参数
        public static uint dwProvType = 2050;
        public static string provider = "USK217_GM.dll";//动态库．dll

        //PDF坐标
        public static int pageNum = 1;
        public static float x = 0;
        public static float y = 0;
        public static float width = 85.038f;
        public static float height = 56.692f;

        //文件路径
        public static string certFilePath = "";

        //签章后的图片
        public static byte[] exSealData = null;
        public static int fgNum = 0;

        //签章后文件流
        public static byte[] outFileStream = null;
        public static int readBufferLen = 0;

        //验证数据
        public static byte[] hashSrc = new byte[64];
        public static int hashSrcLen = 64;
        /// <summary>
        /// Must stay above keyCert: static initializers run in textual order, so moved below,
        /// keyCert would get length zero.
        /// </summary>
        public static int keyCertLen = 4096;
        public static byte[] keyCert = new byte[keyCertLen];

        //是否
        public static bool isAddSize = false;
        public static long inthProv = 0;

        /// <summary>
        /// Shares the SEAL_LEN capacity with sealData.
        /// </summary>
        public static byte[] imgfileData = new byte[SEAL_LEN];

        public static bool againSign = false;

    }
}
