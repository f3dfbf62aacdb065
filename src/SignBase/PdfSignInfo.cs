/*
 * Holds the descriptive fields of one signature record behind Java-style getter and setter pairs,
 * with no validation or derived values. Each setter stores its argument as given, so strings may
 * be null or empty. The date and revision number keep their type defaults until set. Nothing else
 * here reads these fields, so callers decide the order of calls.
 */
using System;

namespace DZQZ.SignBase
{
    public class PdfSignInfo
    {
        /// <summary>
        /// 修订时间
        /// </summary>
        private DateTime signDate;
        /// <summary>
        /// 摘要算法
        /// </summary>
        private String digestAlgorithm;
        /// <summary>
        /// 理由
        /// </summary>
        private String reason;
        /// <summary>
        /// 地点
        /// </summary>
        private String location;
        /// <summary>
        /// 签名名称
        /// </summary>
        private String signatureName;
        /// <summary>
        /// 加密算法
        /// </summary>
        private String encryptionAlgorithm;
        /// <summary>
        /// 签名中文名称
        /// </summary>
        private String signerName;
        /// <summary>
        /// 联系方式
        /// </summary>
        private String contactInfo;
        /// <summary>
        /// 签名修订号
        /// </summary>
        private int revisionNumber;

        /// <summary>
        /// Returns 0 when setRevisionNumber was never called, because an unset int field defaults
        /// to zero.
        /// </summary>
        public int getRevisionNumber()
        {
            return revisionNumber;
        }

        public String getContactInfo()
        {
            return contactInfo;
        }

        /// <summary>
        /// signerName and signatureName are separate fields; setting one never changes the other.
        /// </summary>
        public String getSignerName()
        {
            return signerName;
        }

        public void setSignerName(String signerName)
        {
            this.signerName = signerName;
        }

        public String getEncryptionAlgorithm()
        {
            return encryptionAlgorithm;
        }

        public void setEncryptionAlgorithm(String encryptionAlgorithm)
        {
            this.encryptionAlgorithm = encryptionAlgorithm;
        }

        public String getSignatureName()
        {
            return signatureName;
        }

        public void setSignatureName(String signatureName)
        {
            this.signatureName = signatureName;
        }

        /// <summary>
        /// Stored as passed, so the DateTime Kind and time zone are whatever the caller supplied.
        /// </summary>
        public void setSignDate(DateTime signDate)
        {
            this.signDate = signDate;
        }

        /// <summary>
        /// Returns DateTime.MinValue when setSignDate was never called, so a caller cannot tell an
        /// unset date from that value.
        /// </summary>
        public DateTime getSignDate()
        {
            return signDate;
        }

        public String getReason()
        {
            return reason;
        }

        public void setReason(String reason)
        {
            this.reason = reason;
        }

        public String getLocation()
        {
            return location;
        }

        public void setLocation(String location)
        {
            this.location = location;
        }

        public String getDigestAlgorithm()
        {
            return digestAlgorithm;
        }

        public void setDigestAlgorithm(String digestAlgorithm)
        {
            this.digestAlgorithm = digestAlgorithm;
        }

        public void setContactInfo(String contactInfo)
        {
            this.contactInfo = contactInfo;
        }

        /// <summary>
        /// Any int is accepted, including zero or negative numbers, because there is no range
        /// check.
        /// </summary>
        public void setRevisionNumber(int revisionNumber)
        {
            this.revisionNumber = revisionNumber;
        }
    }
}
