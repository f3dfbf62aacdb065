/* Stands in for Cryptlib.dll, the USB key's library, and its software checks.
 * The key is a folder of files: $DZQZ_UKEY, or else the folder `ukey` beside this library. It holds
 * sm2_sign.cer/.key (the key's SM2 certificate, DER, and private key, PEM), rsa_sign.cer/.key (the
 * same for RSA, provider type 1 = PROV_RSA_FULL), pin.txt (the PIN) and eseal.dat (the encrypted
 * seal file). Argument order is that of src/CryptBase/CryptoUtils.cs; every `int *xLen` is the
 * buffer's capacity in and the bytes written out (too small: the length needed and CL_ERR_BUFFER).
 * Handles are small numbers 1..MAX_DEV; an unknown handle gives CL_ERR_HANDLE.
 * Crypt_Sign, Crypt_SignData and Crypt_EPS_ReadESealData need Crypt_Login first.
 * The trust store of Crypt_AddRootCert / Crypt_VerifyCertValidityEx lives as long as the process.
 * SM2 is SM2-with-SM3 with the default user id 1234567812345678, signatures in DER; certificates
 * signed with SM2 are checked with that id too. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdint.h>
#include <time.h>
#include <unistd.h>
#include <openssl/sha.h>
#include <openssl/pem.h>
#include <openssl/pkcs7.h>
#include <openssl/err.h>
#include "common.h"

#define CL_OK 0
#define CL_ERR_PARAM 1001
#define CL_ERR_BUFFER 1002
#define CL_ERR_NO_DEVICE 1003
#define CL_ERR_HANDLE 1004
#define CL_ERR_PIN 1005
#define CL_ERR_NOT_LOGGED_IN 1006
#define CL_ERR_FILE 1007
#define CL_ERR_CERT 1008
#define CL_ERR_SIGN 1009
#define CL_ERR_VERIFY 1010
#define CL_ERR_CHAIN 1011
#define CL_ERR_EXPIRED 1012
#define CL_ERR_P7 1013
#define CL_ERR_ALG 1014
#define CL_ERR_KEY 1015

#define ALG_SM2_SM3 23
#define ALG_SHA1_RSA 6
#define SIGN_INCLUDE_DATA 0x01
#define SIGN_INCLUDE_CERT 0x02
#define SIGN_HASHED_DATA 0x10
#define MAX_DEV 64

typedef struct { int used, rsa, logged; char dir[4096]; } device;
static device devs[MAX_DEV];
static X509_STORE *roots;

static device *dev(void *h)
{
    intptr_t i = (intptr_t)h - 1;
    return i >= 0 && i < MAX_DEV && devs[i].used ? &devs[i] : NULL;
}

static int put(unsigned char *dst, int *cap, const void *src, long n)
{
    if (cap == NULL || dst == NULL)
        return CL_ERR_PARAM;
    if (n > *cap) {
        *cap = (int)n;
        return CL_ERR_BUFFER;
    }
    memcpy(dst, src, n);
    *cap = (int)n;
    return CL_OK;
}

/* A whole file; NULL when it cannot be read. */
static unsigned char *slurp(const char *path, long *n)
{
    FILE *f = fopen(path, "rb");
    unsigned char *b = NULL;
    if (f == NULL)
        return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (*n = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0) {
        b = malloc(*n + 1);
        if (b != NULL && fread(b, 1, *n, f) != (size_t)*n) {
            free(b);
            b = NULL;
        }
    }
    fclose(f);
    return b;
}

static void key_file(const device *d, const char *name, char *path)
{
    snprintf(path, 4200, "%s/%s", d->dir, name);
}

static int read_key_file(const device *d, const char *name, unsigned char *out, int *outLen)
{
    char path[4200];
    long n;
    unsigned char *b;
    int rc;
    key_file(d, name, path);
    if ((b = slurp(path, &n)) == NULL)
        return CL_ERR_FILE;
    rc = put(out, outLen, b, n);
    free(b);
    return rc;
}

static EVP_PKEY *load_key(const device *d)
{
    char path[4200];
    FILE *f;
    EVP_PKEY *k;
    key_file(d, d->rsa ? "rsa_sign.key" : "sm2_sign.key", path);
    if ((f = fopen(path, "r")) == NULL)
        return NULL;
    k = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    return k;
}

static X509 *load_cert(const device *d)
{
    char path[4200];
    long n;
    unsigned char *b;
    const unsigned char *p;
    X509 *x;
    key_file(d, d->rsa ? "rsa_sign.cer" : "sm2_sign.cer", path);
    if ((b = slurp(path, &n)) == NULL)
        return NULL;
    p = b;
    x = d2i_X509(NULL, &p, n);
    free(b);
    return x;
}

int Crypt_OpenDevice(void **phProv, const char *pszContainer, const char *pszProvider,
                     unsigned int dwProvType, unsigned int dwFlags)
{
    const char *env = getenv("DZQZ_UKEY");
    char path[4200];
    Dl_info info;
    device *d = NULL;
    (void)pszContainer; (void)pszProvider; (void)dwFlags;
    if (phProv == NULL)
        return CL_ERR_PARAM;
    for (int i = 0; i < MAX_DEV && d == NULL; i++)
        if (!devs[i].used)
            d = &devs[i];
    if (d == NULL)
        return CL_ERR_NO_DEVICE;
    memset(d, 0, sizeof *d);
    d->rsa = dwProvType == 1;
    if (env != NULL && *env != 0) {
        snprintf(d->dir, sizeof d->dir, "%s", env);
    } else {
        char *slash;
        if (!dladdr((void *)Crypt_OpenDevice, &info) || info.dli_fname == NULL)
            return CL_ERR_NO_DEVICE;
        snprintf(d->dir, sizeof d->dir, "%s", info.dli_fname);
        slash = strrchr(d->dir, '/');
        if (slash != NULL)
            strcpy(slash + 1, "ukey");
        else
            strcpy(d->dir, "ukey");
    }
    key_file(d, d->rsa ? "rsa_sign.cer" : "sm2_sign.cer", path);
    if (access(path, R_OK) != 0)
        return CL_ERR_NO_DEVICE;
    d->used = 1;
    *phProv = (void *)(intptr_t)(d - devs + 1);
    return CL_OK;
}

int Crypt_CloseDevice(void *hProv)
{
    device *d = dev(hProv);
    if (d == NULL)
        return CL_ERR_HANDLE;
    d->used = 0;
    return CL_OK;
}

int Crypt_Login(void *hProv, const char *pPwd)
{
    device *d = dev(hProv);
    char path[4200];
    long n;
    unsigned char *pin;
    int ok;
    if (d == NULL)
        return CL_ERR_HANDLE;
    key_file(d, "pin.txt", path);
    if ((pin = slurp(path, &n)) == NULL)
        return CL_ERR_FILE;
    while (n > 0 && (pin[n - 1] == '\n' || pin[n - 1] == '\r' || pin[n - 1] == ' '))
        n--;
    pin[n] = 0;
    ok = pPwd != NULL && strcmp((char *)pin, pPwd) == 0;
    free(pin);
    d->logged = ok;
    return ok ? CL_OK : CL_ERR_PIN;
}

/* dwCertNum 2: the signature certificate (the only one this key holds). */
int Crypt_ReadCert(void *hProv, int dwCertNum, unsigned char *pbCert, int *pcbCert)
{
    device *d = dev(hProv);
    if (d == NULL)
        return CL_ERR_HANDLE;
    if (dwCertNum != 2)
        return CL_ERR_PARAM;
    return read_key_file(d, d->rsa ? "rsa_sign.cer" : "sm2_sign.cer", pbCert, pcbCert);
}

/* SM2 with SM3 over the data, default user id; DER signature. */
int Crypt_Sign(void *hProv, const unsigned char *pbData, int cbData, int dwSignAlgId,
               int dwKeySpec, unsigned char *pbSignature, int *pcbSignature)
{
    device *d = dev(hProv);
    EVP_PKEY *key;
    EVP_MD_CTX *md;
    EVP_PKEY_CTX *pctx;
    unsigned char sig[128];
    size_t sigLen = sizeof sig;
    int ok;
    (void)dwKeySpec;
    if (d == NULL)
        return CL_ERR_HANDLE;
    if (!d->logged)
        return CL_ERR_NOT_LOGGED_IN;
    if (d->rsa || dwSignAlgId != ALG_SM2_SM3)
        return CL_ERR_ALG;
    if (pbData == NULL || cbData < 0)
        return CL_ERR_PARAM;
    if ((key = load_key(d)) == NULL)
        return CL_ERR_KEY;
    md = EVP_MD_CTX_new();
    pctx = EVP_PKEY_CTX_new(key, NULL);
    ok = md != NULL && pctx != NULL && EVP_PKEY_CTX_set1_id(pctx, SM2_DEFAULT_ID, 16) > 0;
    if (ok) {
        EVP_MD_CTX_set_pkey_ctx(md, pctx);
        ok = EVP_DigestSignInit(md, NULL, EVP_sm3(), NULL, key) > 0
             && EVP_DigestSign(md, sig, &sigLen, pbData, cbData) > 0;
    }
    EVP_MD_CTX_free(md);
    EVP_PKEY_CTX_free(pctx);
    EVP_PKEY_free(key);
    return ok ? put(pbSignature, pcbSignature, sig, (long)sigLen) : CL_ERR_SIGN;
}

/* RSA with SHA-1 into PKCS#7 SignedData: signed attributes content-type data and messageDigest.
 * SIGN_HASHED_DATA: pbData is the SHA-1 digest already (the result is then detached).
 * SIGN_INCLUDE_DATA (without SIGN_HASHED_DATA): the data is carried inside, else detached.
 * SIGN_INCLUDE_CERT: the signer's certificate is included. signTime is not used. */
int Crypt_SignData(void *hProv, const unsigned char *pbData, int cbData, int dwSignAlgId,
                   const char *signTime, int dwFlags, unsigned char *pbSignedData,
                   int *pcbSignedData)
{
    device *d = dev(hProv);
    unsigned char digest[SHA_DIGEST_LENGTH], *der = NULL;
    const unsigned char *md = pbData;
    EVP_PKEY *key = NULL;
    X509 *cert = NULL;
    PKCS7 *p7 = NULL;
    PKCS7_SIGNER_INFO *si;
    int rc = CL_ERR_SIGN, derLen;
    (void)signTime;
    if (d == NULL)
        return CL_ERR_HANDLE;
    if (!d->logged)
        return CL_ERR_NOT_LOGGED_IN;
    if (!d->rsa || dwSignAlgId != ALG_SHA1_RSA)
        return CL_ERR_ALG;
    if (pbData == NULL || cbData < 0 || ((dwFlags & SIGN_HASHED_DATA) && cbData != SHA_DIGEST_LENGTH))
        return CL_ERR_PARAM;
    if (!(dwFlags & SIGN_HASHED_DATA)) {
        SHA1(pbData, cbData, digest);
        md = digest;
    }
    if ((key = load_key(d)) == NULL || (cert = load_cert(d)) == NULL) {
        rc = CL_ERR_KEY;
        goto done;
    }
    p7 = PKCS7_new();
    if (p7 == NULL || !PKCS7_set_type(p7, NID_pkcs7_signed)
        || (si = PKCS7_add_signature(p7, cert, key, EVP_sha1())) == NULL
        || ((dwFlags & SIGN_INCLUDE_CERT) && !PKCS7_add_certificate(p7, cert))
        || !PKCS7_content_new(p7, NID_pkcs7_data)
        || !PKCS7_add_signed_attribute(si, NID_pkcs9_contentType, V_ASN1_OBJECT,
                                       OBJ_nid2obj(NID_pkcs7_data)))
        goto done;
    {
        ASN1_OCTET_STRING *os = ASN1_OCTET_STRING_new();
        if (os == NULL || !ASN1_OCTET_STRING_set(os, md, SHA_DIGEST_LENGTH)
            || !PKCS7_add_signed_attribute(si, NID_pkcs9_messageDigest, V_ASN1_OCTET_STRING, os)) {
            ASN1_OCTET_STRING_free(os);
            goto done;
        }
    }
    if ((dwFlags & SIGN_INCLUDE_DATA) && !(dwFlags & SIGN_HASHED_DATA)) {
        if (!ASN1_OCTET_STRING_set(p7->d.sign->contents->d.data, pbData, cbData))
            goto done;
    } else {
        PKCS7_set_detached(p7, 1);
    }
    if (PKCS7_SIGNER_INFO_sign(si) <= 0 || (derLen = i2d_PKCS7(p7, &der)) <= 0)
        goto done;
    rc = put(pbSignedData, pcbSignedData, der, derLen);
done:
    OPENSSL_free(der);
    PKCS7_free(p7);
    X509_free(cert);
    EVP_PKEY_free(key);
    return rc;
}

/* The encrypted seal file the key holds (eseal.dat); key index and algorithm are not used. */
int Crypt_EPS_ReadESealData(void *hProv, int ulKeyIndex, int ulKeyAlgId, unsigned char *pbData,
                            int *pcbDataLen)
{
    device *d = dev(hProv);
    (void)ulKeyIndex; (void)ulKeyAlgId;
    if (d == NULL)
        return CL_ERR_HANDLE;
    if (!d->logged)
        return CL_ERR_NOT_LOGGED_IN;
    return read_key_file(d, "eseal.dat", pbData, pcbDataLen);
}

int Crypt_GetErrorMsg(int nErrCode, char *pszError, int nBufLen)
{
    const char *m;
    switch (nErrCode) {
    case CL_OK: m = "success"; break;
    case CL_ERR_PARAM: m = "invalid parameter"; break;
    case CL_ERR_BUFFER: m = "output buffer too small"; break;
    case CL_ERR_NO_DEVICE: m = "no key found (DZQZ_UKEY or the ukey folder beside Cryptlib)"; break;
    case CL_ERR_HANDLE: m = "invalid device handle"; break;
    case CL_ERR_PIN: m = "wrong PIN"; break;
    case CL_ERR_NOT_LOGGED_IN: m = "not logged in: PIN not verified"; break;
    case CL_ERR_FILE: m = "file cannot be read"; break;
    case CL_ERR_CERT: m = "certificate cannot be parsed"; break;
    case CL_ERR_SIGN: m = "signing failed"; break;
    case CL_ERR_VERIFY: m = "signature does not verify"; break;
    case CL_ERR_CHAIN: m = "certificate chain does not verify to a trusted root"; break;
    case CL_ERR_EXPIRED: m = "certificate is outside its validity period"; break;
    case CL_ERR_P7: m = "PKCS#7 data cannot be parsed"; break;
    case CL_ERR_ALG: m = "algorithm not supported by this key"; break;
    case CL_ERR_KEY: m = "key or certificate file of the key cannot be read"; break;
    default: m = "unknown error code"; break;
    }
    if (pszError == NULL || nBufLen <= 0)
        return CL_ERR_PARAM;
    snprintf(pszError, nBufLen, "%s", m);
    return (int)strlen(m) < nBufLen ? CL_OK : CL_ERR_BUFFER;
}

/* SM2/SM3 signature (DER) of the data against the public key of the certificate (DER). */
int Crypt_SoftVerifySign(const unsigned char *pbData, int cbData, int dwSignAlgId, int dwKeySpec,
                         const unsigned char *pbSignature, int cbSignature,
                         const unsigned char *pbPubKeyInfo, int cbPubKeyInfo)
{
    const unsigned char *p = pbPubKeyInfo;
    X509 *x;
    int ok;
    (void)dwKeySpec;
    if (dwSignAlgId != ALG_SM2_SM3)
        return CL_ERR_ALG;
    if (pbData == NULL || cbData < 0 || pbSignature == NULL || cbSignature <= 0
        || pbPubKeyInfo == NULL || cbPubKeyInfo <= 0)
        return CL_ERR_PARAM;
    if ((x = d2i_X509(NULL, &p, cbPubKeyInfo)) == NULL)
        return CL_ERR_CERT;
    ok = sm2_verify(X509_get0_pubkey(x), pbData, cbData, pbSignature, cbSignature);
    X509_free(x);
    return ok ? CL_OK : CL_ERR_VERIFY;
}

int Crypt_AddRootCert(const unsigned char *pCACert, int cbCACert)
{
    const unsigned char *p = pCACert;
    X509 *x;
    int ok;
    if (pCACert == NULL || cbCACert <= 0)
        return CL_ERR_PARAM;
    if ((x = d2i_X509(NULL, &p, cbCACert)) == NULL)
        return CL_ERR_CERT;
    if (roots == NULL)
        roots = X509_STORE_new();
    set_sm2_cert_id(x);
    ok = roots != NULL && X509_STORE_add_cert(roots, x);
    X509_free(x);
    return ok ? CL_OK : CL_ERR_CERT;
}

/* dwFlags 1: the chain up to the roots added by Crypt_AddRootCert; 2: the validity dates. */
int Crypt_VerifyCertValidityEx(const unsigned char *pbCert, int cbCert, int dwFlags)
{
    const unsigned char *p = pbCert;
    X509 *x;
    int rc = CL_OK;
    if (pbCert == NULL || cbCert <= 0)
        return CL_ERR_PARAM;
    if ((x = d2i_X509(NULL, &p, cbCert)) == NULL)
        return CL_ERR_CERT;
    if (dwFlags & 1) {
        X509_STORE_CTX *ctx = X509_STORE_CTX_new();
        set_sm2_cert_id(x);
        if (roots == NULL || ctx == NULL || !X509_STORE_CTX_init(ctx, roots, x, NULL)) {
            rc = CL_ERR_CHAIN;
        } else {
            if (!(dwFlags & 2))
                X509_STORE_CTX_set_flags(ctx, X509_V_FLAG_NO_CHECK_TIME);
            if (X509_verify_cert(ctx) != 1) {
                int e = X509_STORE_CTX_get_error(ctx);
                rc = e == X509_V_ERR_CERT_HAS_EXPIRED || e == X509_V_ERR_CERT_NOT_YET_VALID
                     ? CL_ERR_EXPIRED : CL_ERR_CHAIN;
            }
        }
        X509_STORE_CTX_free(ctx);
    } else if (dwFlags & 2) {
        if (X509_cmp_current_time(X509_get0_notBefore(x)) > 0
            || X509_cmp_current_time(X509_get0_notAfter(x)) < 0)
            rc = CL_ERR_EXPIRED;
    }
    X509_free(x);
    return rc;
}

/* PKCS#7 SignedData (as Crypt_SignData makes it) over pbData, the signer's certificate chained
 * to the pathLength certificates in pRootCert (DER one after another, lengths in pRootCertLen).
 * Outputs the signer's certificate (DER). dwFlags, pbCert and cbCert are not used. */
int Crypt_SoftVerifySignedDataEx(const unsigned char *pbSignedData, int cbSignedData, int dwFlags,
                                 const unsigned char *pbData, int cbData,
                                 const unsigned char *pbCert, int cbCert, int pathLength,
                                 const unsigned char *pRootCert, const int *pRootCertLen,
                                 unsigned char *pbOutCert, int *pcbOutCert)
{
    long n;
    unsigned char *copy, *der = NULL;
    const unsigned char *p;
    PKCS7 *p7 = NULL;
    X509_STORE *store = NULL;
    BIO *in = NULL;
    STACK_OF(X509) *signers = NULL;
    int rc = CL_OK, derLen;
    long off = 0;
    (void)dwFlags; (void)pbCert; (void)cbCert;
    if (pbSignedData == NULL || cbSignedData <= 0 || pbData == NULL || cbData < 0
        || pathLength < 0 || (pathLength > 0 && (pRootCert == NULL || pRootCertLen == NULL)))
        return CL_ERR_PARAM;
    if ((copy = der_padded_copy(pbSignedData, cbSignedData, &n)) == NULL)
        return CL_ERR_P7;
    p = copy;
    if ((p7 = d2i_PKCS7(NULL, &p, n)) == NULL || !PKCS7_type_is_signed(p7)) {
        rc = CL_ERR_P7;
        goto done;
    }
    store = X509_STORE_new();
    for (int i = 0; i < pathLength && rc == CL_OK; i++) {
        const unsigned char *c = pRootCert + off;
        X509 *x;
        if (pRootCertLen[i] <= 0)
            continue;
        if ((x = d2i_X509(NULL, &c, pRootCertLen[i])) == NULL) {
            rc = CL_ERR_CERT;
            break;
        }
        X509_STORE_add_cert(store, x);
        X509_free(x);
        off += pRootCertLen[i];
    }
    if (rc != CL_OK)
        goto done;
    in = PKCS7_get_detached(p7) ? BIO_new_mem_buf(pbData, cbData) : NULL;
    ERR_clear_error();
    if (PKCS7_verify(p7, NULL, store, in, NULL, 0) != 1) {
        rc = ERR_GET_REASON(ERR_peek_error()) == PKCS7_R_CERTIFICATE_VERIFY_ERROR
             ? CL_ERR_CHAIN : CL_ERR_VERIFY;
        goto done;
    }
    signers = PKCS7_get0_signers(p7, NULL, 0);
    if (signers == NULL || sk_X509_num(signers) < 1
        || (derLen = i2d_X509(sk_X509_value(signers, 0), &der)) <= 0) {
        rc = CL_ERR_CERT;
        goto done;
    }
    rc = put(pbOutCert, pcbOutCert, der, derLen);
done:
    ERR_clear_error();
    OPENSSL_free(der);
    sk_X509_free(signers);
    BIO_free(in);
    X509_STORE_free(store);
    PKCS7_free(p7);
    free(copy);
    return rc;
}

/* A file into a buffer; a backslash in the path is taken as a folder separator. */
int ReadBinFile(const char *fname, unsigned char *buf, int *plen)
{
    char *path;
    long n;
    unsigned char *b;
    int rc;
    if (fname == NULL)
        return CL_ERR_PARAM;
    path = strdup(fname);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    b = slurp(path, &n);
    free(path);
    if (b == NULL)
        return CL_ERR_FILE;
    rc = put(buf, plen, b, n);
    free(b);
    return rc;
}
