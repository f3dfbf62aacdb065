/*
 * Supplies the signature bytes iText embeds in a PDF. ModifySigningDictionary sets the Filter and
 * SubFilter names, and Sign hashes the signed byte ranges and signs them with a USB key through
 * CryptoUtils. For provider type 1, Sign returns a raw SHA-1/RSA signature. Otherwise it checks
 * that the key's certificate appears in the seal from SaveValue.exSealData, builds to-be-signed
 * data with QzMakeTbsData, signs it with SM2/SM3 and packs the result with QzMake. The result is
 * cached in static fields, and Sign returns that cache whenever SaveValue.againSign is true; the
 * provider handle, provider type and certificate come from SaveValue.
 */
using System;
using System.IO;

using iText.Kernel.Pdf;
using iText.Signatures;
using Org.BouncyCastle.Crypto.Digests;
using DZQZ.CryptBase;
using System.Text;
using System.Linq;
namespace DZQZ.SignBase
{
    /// <summary>
    /// Every field except pwd is static, so all instances and all signing passes share the cached
    /// result and the flags.
    /// </summary>
    class DZQZIExternalSignatureContainer : IExternalSignatureContainer
    {

        /// <summary>
        /// Copied from SaveValue.againSign at the start of ModifySigningDictionary and Sign. Sign
        /// sets it to true after producing a result.
        /// </summary>
        public static bool flag = false;
        /// <summary>
        /// Holds the last result, trimmed to its exact length. Sign returns it unchanged when
        /// SaveValue.againSign is true; it stays null until a pass succeeds.
        /// </summary>
        public static byte[] dzqz = null;
        public static int dzqzLen = 0;
        /// <summary>
        /// Provider handle passed to CryptoUtils; Sign rebuilds it from SaveValue.inthProv on every
        /// non-repeat pass.
        /// </summary>
        static IntPtr hProv = new IntPtr(0);
        public string pwd = "";
        /// <summary>
        /// When true, the finally block in Sign calls CloseDev after each attempt, whether it
        /// succeeded or threw.
        /// </summary>
        public static bool quitFlag = false;

        /// <summary>
        /// Selects the dictionary names: 2 picks the GM filter pair, and any other value picks the
        /// Adobe PKCS#7 detached pair.
        /// </summary>
        public static int userKeyType = 0;
        /// <summary>
        /// iText calls this before Sign to fill in the signature dictionary's Filter and SubFilter
        /// entries.
        /// </summary>
        public void ModifySigningDictionary(PdfDictionary signDic)
        {
			flag = SaveValue.againSign;
           
			
			if(userKeyType == 2)
			{
				signDic.Put(PdfName.Filter, new PdfName("GM.PKILite"));
                signDic.Put(PdfName.SubFilter, new PdfName("GM.sm2pkcs7.detached"));
			}else{
				PdfName filter = PdfName.Adobe_PPKLite;
				PdfName subFilter = PdfName.Adbe_pkcs7_detached;
				signDic.Put(PdfName.Filter, filter);
				signDic.Put(PdfName.SubFilter, subFilter);
			}
			
			
        }

        public static void CloseDev(){
            
        
       
        }

        /// <summary>
        /// Returns the bytes iText writes into the signature Contents; data streams the document's
        /// signed byte ranges.
        /// </summary>
        public byte[] Sign(Stream data)
        {
			flag = SaveValue.againSign;
			
			// A repeat pass returns dzqz as it is, without hashing or using the key again.
			if (!flag)
            {
                int rt = 0;
                int errMsgBufLen = 0;

                if (data.CanRead && data.Length > 0)
                {

                    // Buffers the whole byte range in memory; readBufferLen records the count that
                    // Read reported.
                    byte[] buff = new byte[data.Length];
                    SaveValue.readBufferLen = data.Read(buff, 0, buff.Length);
                  
                    //先对数据做Hash
                    byte[] hashSrc = new byte[64];
                    // hashSrc has room for 64 bytes, and hashSrcLen is later set to the actual
                    // digest size: 32 for SM3, 20 for SHA-1.
                    int hashSrcLen = 64;
                 
                    byte[] rssignVal = new byte[100];
                    int signValLen = 100;
                    StringBuilder ErrorMsg = new StringBuilder("", 256);
                    int certLen = 4096;

                    byte[] certBuffer = new byte[4096];
					
                       try
                   {


                    uint dwProvType = SaveValue.dwProvType;
                    hProv = new IntPtr(SaveValue.inthProv);

                    // Type 2050 hashes with SM3 and continues to the seal steps. Type 1 signs with
                    // RSA and returns. Any other type continues to the seal steps without hashing.
                    if (dwProvType == 2050)
                    {	
						DZQZPdfUtil.log.Info("开始对原文Crypt_Hash...");
						
                        SM3Digest sm3 = new SM3Digest();
                        sm3.BlockUpdate(buff, 0, buff.Length);
                        sm3.DoFinal(hashSrc, 0);
                        // The SM3 digest and its length are also stored in SaveValue.hashSrc and
                        // SaveValue.hashSrcLen.
                        hashSrcLen = 32;
                        SaveValue.hashSrc = hashSrc;
                        SaveValue.hashSrcLen = hashSrcLen;
						DZQZPdfUtil.log.Info("结束对原文Crypt_Hash...");
						
					}
                    else if(dwProvType == 1)
                    {
						DZQZPdfUtil.log.Info("开始RSA签章...");
						
                        // The RSA buffer is sized to the data length plus 16384. Its capacity goes
                        // in signValLen, and signValLen bytes are copied out after the call.
                        signValLen = buff.Length + 16384;
                        rssignVal = new byte[signValLen];
                        string userPin = "";
                        Sha1Digest shaDigest = new Sha1Digest();

                        shaDigest.BlockUpdate(buff, 0, buff.Length);
                        shaDigest.DoFinal(hashSrc, 0);
                        hashSrcLen = 20;
                        // Signs the 20-byte SHA-1 digest with CRYPT_ALGID_SHA1_RSA_PKCS and an
                        // empty PIN.
                        rt = CryptoUtils.Crypt_SignData(hProv, hashSrc, hashSrcLen, CryptoUtils.CRYPT_ALGID_SHA1_RSA_PKCS, userPin, 19, rssignVal, ref signValLen);
                        if (rt != 0)
                        {
                            CloseDev();
                            errMsgBufLen = 256;
                            CryptoUtils.Crypt_GetErrorMsg(rt, ErrorMsg, errMsgBufLen);
                            throw new MyException("UsbKey签名失败![ " + rt.ToString() + " ]" + ErrorMsg.ToString());
                        }
						DZQZPdfUtil.log.Info("结束RSA签章...");
						
						// The RSA path caches and returns the trimmed raw signature and skips the
						// seal construction below.
						flag = true;
						
						dzqz = new byte[signValLen];
						Array.Copy(rssignVal,dzqz,signValLen);
                        dzqzLen = signValLen;
						return dzqz;
						
                    }
                   
                     // When keyCertLen is 4096, the certificate is read from the key and cached in
                     // SaveValue. Any other value reuses SaveValue.keyCert and
                     // SaveValue.keyCertLen.
                     if (SaveValue.keyCertLen == 4096)
                    {
                        rt = CryptoUtils.Crypt_ReadCert(hProv, 2, certBuffer, ref certLen);
                        if (rt != 0)
                        {
                            CloseDev();
                            errMsgBufLen = 256;
                            CryptoUtils.Crypt_GetErrorMsg(rt, ErrorMsg, errMsgBufLen);
                            throw new MyException("读取USBKEY证书失败：" + ErrorMsg.ToString());
                        }
                        SaveValue.keyCert = certBuffer;
                        SaveValue.keyCertLen = certLen;
                    }
                    else
                    {
                        certBuffer = SaveValue.keyCert;
                        certLen = SaveValue.keyCertLen;
                    }


                #region  制章
						DZQZPdfUtil.log.Fatal("开始制作电子签章...");
						
					// Each buffer below is paired with a length equal to its capacity. After
					// yzParseEx, only pro_certListbuf and pro_certListbufLen are used.
					int style = 1;
					int cipherChoice = 0;
					int formatChoice = 0;
					
					byte[] rootCert = new byte[4096];
					int rootCertLen = 4096;
					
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
					byte[] pro_certListbuf = new byte[16384];
					int pro_certListbufLen = 16384;
					
					byte[] createDatebuf = new byte[32];
					int createDateLen = 32;
					
					byte[] validStartbuf = new byte[32];
					int validStartLen = 32;
					
					byte[] validEndbuf = new byte[32];
					int validEndLen = 32;
					
					byte[] picTypebuf = new byte[32];
					int picTypeLen = 32;
					
					byte[] picDatabuf = new byte[32 * 1024];
					int picDataLen = 32 * 1024;
					int picWidth = 512;
					int picHeight = 512;
					
					byte[] smuInfobuf = new byte[512];
					int smuInfoLen = 512;
					int smuInfoFF = 32;
					
					byte[] minorityNamebuf = new byte[512];
					int minorityNameLen = 512;
					int minorityNameFF = 32;
					
					byte[] englishNamebuf = new byte[512];
					int englishNameLen = 32;
					int englishNameFF = 32;
				
					
					 rt = DZQZCltUtil.yzParseEx(
						 style,
						 SaveValue.exSealData, SaveValue.exSealData.Length,
						 ref cipherChoice,
						 ref formatChoice,
						 rootCert, ref rootCertLen,
						 headIdbuf, ref headIdLen,
						 ref headVersion,
						 headVidbuf, ref headVidLen,
						 sealIDbuf, ref sealIDbufLen,
						 ref proType,
						 pro_namebuf, ref pro_nameLen,
						 ref pro_certListType,
						 pro_certListbuf, ref pro_certListbufLen,
						 createDatebuf, ref createDateLen,
						 validStartbuf, ref validStartLen,
						 validEndbuf, ref validEndLen,
						 picTypebuf, ref picTypeLen,
						 picDatabuf, ref picDataLen,
						 ref picWidth, ref picHeight,
						 smuInfobuf, ref smuInfoLen, ref smuInfoFF,
						 minorityNamebuf, ref minorityNameLen, ref minorityNameFF,
						 englishNamebuf, ref englishNameLen, ref englishNameFF
						 );
					if (rt != 0)
					{
						CloseDev();
						throw new MyException("验证电子印章结构错误！[ " + rt.ToString() + "]" + ErrorMsg.ToString());
					}
					
					// Both certificates are turned into lowercase hex so a substring test can
					// check that the key's certificate bytes occur in the seal's list. For
					// example, key bytes 0A FF match a list whose hex contains "0aff".
					string keyCertHex = StringUtil.ByteToHexStr(certBuffer, certLen);
					
					string pro_certListHex = StringUtil.ByteToHexStr(pro_certListbuf, pro_certListbufLen);
					
					if (!pro_certListHex.Contains(keyCertHex))
					{
						DZQZPdfUtil.log.Info("pro_certListHex:" + pro_certListHex);
						DZQZPdfUtil.log.Info("keyCertHex:" + keyCertHex);
						CloseDev();
						throw new MyException("当前Usbkey不能盖章！");
					}

                    int nVersion = 4;//签章数据版本号，此处填写4

					
                    string date_timestamp = "";					
					// For a DateTime, the "u" format gives local time as "yyyy-MM-dd HH:mm:ssZ"
					// with no UTC conversion. Stripping '-', ':', ' ' and 'Z' leaves 14 digits in
					// yyyyMMddHHmmss form, so date_timeStamplen is 14.
					date_timestamp = DateTime.Now.ToString("u").Replace("-", "").Replace(":", "").Replace(" ", "").Replace("Z", "");
                    int date_timeStamplen = date_timestamp.Length;


                    // extDatas is a fixed three-byte value. params_info is passed with length 0,
                    // so no property info goes into the to-be-signed data.
                    byte[] extDatasBuf = new byte[] { 0x50, 0x44, 0x46 };
                    int extDatasLen = extDatasBuf.Length;
					byte[] params_info = new byte[32];
					int params_infoLen = 0;
                    // qzdata_new receives up to 51200 bytes of to-be-signed data built from the
                    // seal, the time string and hashSrc, and qzdata_newLen receives its actual
                    // length.
                    byte[] qzdata_new = new byte[51200];
                    int qzdata_newLen = 51200;
						//SM3 特殊 电子印章结构，所以要重新生成待签名数据
					rt = DZQZCltUtil.QzMakeTbsData(nVersion,
					SaveValue.exSealData, SaveValue.exSealData.Length,
					date_timestamp, date_timeStamplen,
					hashSrc, hashSrcLen,
					extDatasBuf,extDatasLen,
					params_info, params_infoLen,
					qzdata_new,ref qzdata_newLen);
					if (rt != 0)
					{
						CloseDev();
						throw new MyException("制作待签章数据失败![ " + rt.ToString() + " ]" + ErrorMsg.ToString());
					}
					
					
					// signValLen is reset to the 100-byte capacity of rssignVal before Crypt_Sign
					// writes the SM2/SM3 signature of qzdata_new into rssignVal.
					signValLen = 100;
					 rt = CryptoUtils.Crypt_Sign(hProv, qzdata_new, qzdata_newLen, CryptoUtils.CRYPT_ALGID_SM2_SM3, CryptoUtils.AT_SIGNATURE, rssignVal, ref signValLen);
                    if (rt != 0)
                    {
                        CloseDev();
                        errMsgBufLen = 256;
                        CryptoUtils.Crypt_GetErrorMsg(rt, ErrorMsg, errMsgBufLen);
                        throw new MyException("UsbKey签名失败![ " + rt.ToString() + " ]" + ErrorMsg.ToString());
                    }



                    // Format 16 and signing id 27 are passed to QzMake as they are. A time_buffLen
                    // of 0 passes no timestamp.
                    int qzformat = 16; 
                    int qzsignlen = 27;
                    byte[] time_buff = new byte[4096];

                    int time_buffLen = 0;



                    // outBuf allows up to 163840 bytes. Take trims it to outBufLen, so dzqz holds
                    // only the packed result.
                    byte[] outBuf = new byte[163840];
                    int outBufLen = 163840;
					
					
                    rt = DZQZCltUtil.QzMake(qzformat,
                        qzdata_new, qzdata_newLen,
                        certBuffer, certLen,
                        qzsignlen, rssignVal,  signValLen,
                        time_buff, time_buffLen, outBuf,
                        ref outBufLen);
                    if (rt != 0)
                    {
                        CloseDev();
                        throw new MyException("签章失败![ " + rt.ToString() + " ]" + ErrorMsg.ToString());
                    }
					dzqz = outBuf.Take(outBufLen).ToArray();
					dzqzLen = outBufLen;
                    flag = true;
					DZQZPdfUtil.log.Fatal("结束制作电子签章...");
                   return dzqz;
                    #endregion
                   }
                   catch(Exception be){
					    // Every exception, including any MyException thrown above, is rethrown as
					    // a new MyException that carries only the message.
					    CloseDev();
                         throw new MyException(be.Message.ToString());
				   }
                   finally{
                       
                        if (quitFlag)
                        {
                            CloseDev();
                        }
                    }
                }
                else
                {
                    // An unreadable or empty stream ends signing with MyException.
                    CloseDev();
                    throw new MyException("签名数据不可用！");
                }
            }
            else
            {
                return dzqz;
            }


        }
    }

}
