/* Stands in for decodecert.dll: one field of an X.509 certificate (DER) as text.
 * GetCertInfo(CertLen, Cert, CertInfoNo, &IntOutData, &OutDataLen, CertInfo): when the buffer holds
 * several certificates one after another, the first is read. OutDataLen is the capacity in and
 * the bytes written out (no terminating zero counted); IntOutData is set to the same length.
 *   0x001  serial number, upper-case hex
 *   0x009  subject distinguished name, one line (RFC 2253, UTF-8)
 *   0x415  not before, yyyyMMddHHmmss (UTC)
 *   0x416  not after,  yyyyMMddHHmmss (UTC)
 *   0x419  issuer common name (CN)
 *   0x41b  subject common name (CN)
 * Codes: 0 success, 3001 bad argument, 3002 buffer too small, 3003 certificate cannot be parsed,
 * 3004 unknown field number or the certificate has no such field. */
#include <string.h>
#include <time.h>
#include <openssl/x509.h>
#include <openssl/bn.h>
#include <openssl/bio.h>

#define DC_OK 0
#define DC_ERR_PARAM 3001
#define DC_ERR_BUFFER 3002
#define DC_ERR_CERT 3003
#define DC_ERR_FIELD 3004

static int time_text(const ASN1_TIME *t, char *s, size_t n)
{
    struct tm tm;
    return ASN1_TIME_to_tm(t, &tm) && strftime(s, n, "%Y%m%d%H%M%S", &tm) > 0;
}

static int cn_text(const X509_NAME *name, char *s, size_t n)
{
    return X509_NAME_get_text_by_NID((X509_NAME *)name, NID_commonName, s, (int)n) >= 0;
}

static int dn_text(const X509_NAME *name, char *s, size_t n)
{
    BIO *b = BIO_new(BIO_s_mem());
    int len = 0;
    if (b != NULL && X509_NAME_print_ex(b, name, 0, XN_FLAG_RFC2253 & ~ASN1_STRFLGS_ESC_MSB) >= 0)
        len = BIO_read(b, s, (int)n - 1);
    BIO_free(b);
    if (len < 0)
        return 0;
    s[len] = 0;
    return 1;
}

int GetCertInfo(int CertLen, const unsigned char *Cert, int CertInfoNo, int *IntOutData,
                int *OutDataLen, unsigned char *CertInfo)
{
    const unsigned char *p = Cert;
    char s[4096] = "";
    X509 *x;
    int ok = 0;
    size_t n;
    if (Cert == NULL || CertLen <= 0 || IntOutData == NULL || OutDataLen == NULL || CertInfo == NULL)
        return DC_ERR_PARAM;
    if ((x = d2i_X509(NULL, &p, CertLen)) == NULL)
        return DC_ERR_CERT;
    switch (CertInfoNo) {
    case 0x001: {
        BIGNUM *bn = ASN1_INTEGER_to_BN(X509_get0_serialNumber(x), NULL);
        char *hex = bn != NULL ? BN_bn2hex(bn) : NULL;
        if (hex != NULL && strlen(hex) < sizeof s) {
            strcpy(s, hex);
            ok = 1;
        }
        OPENSSL_free(hex);
        BN_free(bn);
        break;
    }
    case 0x009: ok = dn_text(X509_get_subject_name(x), s, sizeof s); break;
    case 0x415: ok = time_text(X509_get0_notBefore(x), s, sizeof s); break;
    case 0x416: ok = time_text(X509_get0_notAfter(x), s, sizeof s); break;
    case 0x419: ok = cn_text(X509_get_issuer_name(x), s, sizeof s); break;
    case 0x41b: ok = cn_text(X509_get_subject_name(x), s, sizeof s); break;
    }
    X509_free(x);
    if (!ok)
        return DC_ERR_FIELD;
    n = strlen(s);
    if ((long)n > *OutDataLen) {
        *OutDataLen = (int)n;
        return DC_ERR_BUFFER;
    }
    memcpy(CertInfo, s, n);
    if ((long)n < *OutDataLen)
        CertInfo[n] = 0;
    *OutDataLen = *IntOutData = (int)n;
    return DC_OK;
}
