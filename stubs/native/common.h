/* Stand-in helpers shared by the stand-ins of DZQZclt.dll and Cryptlib.dll: the length of a DER
 * structure from its outer header, a zero-padded copy of a structure whose trailing zero bytes
 * were cut off, and an SM2-with-SM3 check (default user id) against a certificate's public key. */
#ifndef DZQZ_STUB_COMMON_H
#define DZQZ_STUB_COMMON_H

#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/x509.h>

#define SM2_DEFAULT_ID "1234567812345678"

/* Total length (header + content) of the DER element starting at p, or -1. */
static inline long der_total_len(const unsigned char *p, long n)
{
    long len = 0, hdr = 2;
    if (p == NULL || n < 2)
        return -1;
    if (p[1] < 0x80) {
        len = p[1];
    } else {
        int k = p[1] & 0x7f;
        if (k == 0 || k > 3 || n < 2 + k)
            return -1;
        for (int i = 0; i < k; i++)
            len = (len << 8) | p[2 + i];
        hdr += k;
    }
    return hdr + len;
}

/* A copy of the DER element at p, as long as its header says, missing bytes read as zeros. */
static inline unsigned char *der_padded_copy(const unsigned char *p, long n, long *outLen)
{
    long total = der_total_len(p, n);
    unsigned char *c;
    if (total < 0)
        return NULL;
    c = calloc(1, total);
    if (c == NULL)
        return NULL;
    memcpy(c, p, n < total ? n : total);
    *outLen = total;
    return c;
}

/* Gives the SM2 default user id to a certificate whose own signature is SM2-with-SM3. */
static inline void set_sm2_cert_id(X509 *x)
{
    if (X509_get_signature_nid(x) == NID_SM2_with_SM3) {
        ASN1_OCTET_STRING *id = ASN1_OCTET_STRING_new();
        ASN1_OCTET_STRING_set(id, (const unsigned char *)SM2_DEFAULT_ID, 16);
        X509_set0_distinguishing_id(x, id);
    }
}

/* 1 when sig (DER) is an SM2-with-SM3 signature of data by key, else 0. */
static inline int sm2_verify(EVP_PKEY *key, const unsigned char *data, size_t dataLen,
                      const unsigned char *sig, size_t sigLen)
{
    int ok = 0;
    EVP_MD_CTX *md = EVP_MD_CTX_new();
    EVP_PKEY_CTX *pctx = EVP_PKEY_CTX_new(key, NULL);
    if (md != NULL && pctx != NULL
        && EVP_PKEY_CTX_set1_id(pctx, SM2_DEFAULT_ID, 16) > 0) {
        EVP_MD_CTX_set_pkey_ctx(md, pctx);
        ok = EVP_DigestVerifyInit(md, NULL, EVP_sm3(), NULL, key) > 0
             && EVP_DigestVerify(md, sig, sigLen, data, dataLen) == 1;
    }
    EVP_MD_CTX_free(md);
    EVP_PKEY_CTX_free(pctx);
    return ok;
}

#endif
