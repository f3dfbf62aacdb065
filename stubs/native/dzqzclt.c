/* Stands in for DZQZclt.dll, the library of the GB/T 38540 seal and signature structures
 * (SESeal, TBS_Sign, SES_Signature) and of the encrypted seal file a key holds.
 * Exports yzParseEx, qzMakeTbsData, qzMake, qzParse, qzSplit, EncFilesplit, with the argument
 * order of src/SignBase/DZQZCltUtil.cs. Every `int *xLen` is the buffer's capacity in and the bytes
 * written out (on too small a buffer: the length needed, and DZ_ERR_BUFFER).
 *
 * The DER layout (this replacement's own reading of GB/T 38540):
 *   SESeal       ::= SEQUENCE { sealInfo SES_SealInfo, cert OCTET STRING (seal maker's certificate),
 *                               signAlgID OBJECT IDENTIFIER, signedValue BIT STRING (DER SM2
 *                               signature of the sealInfo DER by the maker, SM3, default user id) }
 *   SES_SealInfo ::= SEQUENCE { header SEQUENCE { ID IA5String, version INTEGER, Vid IA5String },
 *                               esID IA5String,
 *                               property SEQUENCE { type INTEGER, name UTF8String,
 *                                   certListType INTEGER (1), certList SEQUENCE OF OCTET STRING
 *                                   (certificates' DER), createDate GeneralizedTime,
 *                                   validStart GeneralizedTime, validEnd GeneralizedTime },
 *                               picture SEQUENCE { type IA5String, data OCTET STRING,
 *                                   width INTEGER, height INTEGER },
 *                               extDatas ANY OPTIONAL (ignored) }
 *   TBS_Sign     ::= SEQUENCE { version INTEGER, eseal SESeal, timeInfo GeneralizedTime,
 *                               dataHash BIT STRING, propertyInfo IA5String,
 *                               extDatas (the caller's DER, as given) OPTIONAL }
 *   SES_Signature::= SEQUENCE { toSign TBS_Sign, cert OCTET STRING (signer's certificate),
 *                               signatureAlgorithm OBJECT IDENTIFIER (always SM2-with-SM3,
 *                               1.2.156.10197.1.501), signature BIT STRING (DER SM2 signature),
 *                               timeStamp [0] IMPLICIT BIT STRING OPTIONAL }
 *   encrypted seal file ::= SEQUENCE OF 17 OCTET STRING, in EncFilesplit's argument order, the
 *                               last being the SESeal DER.
 * cipher_choice out = 1 (SM2, the only algorithm); format_choice out = 0 (this one layout).
 * Parsers take a structure's length from its outer DER header and read missing trailing bytes
 * as zeros. yzParseEx also checks the seal maker's signature. The custom fields of yzParseEx are
 * always returned empty (length 0, flag 0): these seals carry none. */
#include <stdio.h>
#include <stdint.h>
#include <openssl/objects.h>
#include "common.h"

#define DZ_OK 0
#define DZ_ERR_PARAM 2001   /* missing or negative argument */
#define DZ_ERR_BUFFER 2002  /* an output buffer is too small */
#define DZ_ERR_FORMAT 2003  /* input is not the expected DER structure */
#define DZ_ERR_SEALSIGN 2004 /* the seal maker's signature over the seal does not verify */
#define DZ_ERR_TIME 2005    /* time string is not yyyyMMddHHmmss */

#define T_INT 0x02
#define T_BIT 0x03
#define T_OCT 0x04
#define T_OID 0x06
#define T_UTF8 0x0c
#define T_IA5 0x16
#define T_GTIME 0x18
#define T_SEQ 0x30
#define T_TS 0x80

/* SM2-with-SM3, 1.2.156.10197.1.501 */
static const unsigned char OID_SM2SM3[] = {0x2a, 0x81, 0x1c, 0xcf, 0x55, 0x01, 0x83, 0x75};

/* ---- reading ---- */
typedef struct { const unsigned char *p, *end; } rd;
typedef struct { int tag; const unsigned char *tlv, *v; long tlvLen, len; } el;

/* Reads the next element; 0 when there is none or it does not fit. */
static int next(rd *r, el *e)
{
    long n = r->end - r->p, total;
    if (n <= 0 || (total = der_total_len(r->p, n)) < 0 || total > n)
        return 0;
    e->tag = r->p[0];
    e->tlv = r->p;
    e->tlvLen = total;
    e->v = r->p + (r->p[1] < 0x80 ? 2 : 2 + (r->p[1] & 0x7f));
    e->len = r->p + total - e->v;
    r->p += total;
    return 1;
}

static int expect(rd *r, el *e, int tag) { return next(r, e) && e->tag == tag; }
static rd inside(const el *e) { rd r = { e->v, e->v + e->len }; return r; }

static int int_val(const el *e, int *out)
{
    long v = 0;
    if (e->tag != T_INT || e->len < 1 || e->len > 4)
        return 0;
    for (long i = 0; i < e->len; i++)
        v = (v << 8) | e->v[i];
    *out = (int)v;
    return 1;
}

/* Copies n bytes to a caller's buffer of capacity *cap. */
static int put(unsigned char *dst, int *cap, const void *src, long n)
{
    if (cap == NULL || (dst == NULL && n > 0))
        return DZ_ERR_PARAM;
    if (n > *cap) {
        *cap = (int)n;
        return DZ_ERR_BUFFER;
    }
    if (n > 0)
        memcpy(dst, src, n);
    if (n < *cap)
        dst[n] = 0;
    *cap = (int)n;
    return DZ_OK;
}

/* The content of a BIT STRING without its unused-bits byte. */
static int put_bits(unsigned char *dst, int *cap, const el *e)
{
    if (e->tag != T_BIT && e->tag != T_TS)
        return DZ_ERR_FORMAT;
    if (e->len < 1)
        return DZ_ERR_FORMAT;
    return put(dst, cap, e->v + 1, e->len - 1);
}

/* GeneralizedTime "yyyyMMddHHmmssZ" to its first 14 digits. */
static int put_time14(unsigned char *dst, int *cap, const el *e)
{
    if (e->tag != T_GTIME || e->len < 14)
        return DZ_ERR_FORMAT;
    return put(dst, cap, e->v, 14);
}

/* ---- writing ---- */
typedef struct { unsigned char *b; long n, cap; } wr;

static void w_raw(wr *w, const void *p, long n)
{
    if (w->n + n > w->cap) {
        w->cap = (w->n + n) * 2 + 64;
        w->b = realloc(w->b, w->cap);
    }
    memcpy(w->b + w->n, p, n);
    w->n += n;
}

static void w_tlv(wr *w, int tag, const void *p, long n, int bitstring)
{
    unsigned char h[6];
    int k = 0;
    long len = n + (bitstring ? 1 : 0);
    h[k++] = (unsigned char)tag;
    if (len < 0x80) {
        h[k++] = (unsigned char)len;
    } else if (len < 0x100) {
        h[k++] = 0x81; h[k++] = (unsigned char)len;
    } else if (len < 0x10000) {
        h[k++] = 0x82; h[k++] = (unsigned char)(len >> 8); h[k++] = (unsigned char)len;
    } else {
        h[k++] = 0x83; h[k++] = (unsigned char)(len >> 16);
        h[k++] = (unsigned char)(len >> 8); h[k++] = (unsigned char)len;
    }
    if (bitstring)
        h[k++] = 0;
    w_raw(w, h, k);
    if (n > 0)
        w_raw(w, p, n);
}

static void w_int(wr *w, int v)
{
    unsigned char b[5];
    int k = 0;
    unsigned int u = (unsigned int)v;
    b[k++] = 0;
    for (int s = 24; s >= 0; s -= 8)
        b[k++] = (unsigned char)(u >> s);
    int i = 0; /* minimal two's-complement form */
    while (i < 4 && b[i] == 0 && !(b[i + 1] & 0x80))
        i++;
    w_tlv(w, T_INT, b + i, 5 - i, 0);
}

static int out_wr(wr *w, unsigned char *dst, int *cap)
{
    int rc = put(dst, cap, w->b, w->n);
    free(w->b);
    return rc;
}

/* ---- the seal ---- */
typedef struct {
    el sealInfo, makerCert, alg, signedValue;
    el id, vid, esId, name, certList, created, vStart, vEnd, picType, picData;
    int version, type, certListType, width, height;
} seal;

static int parse_seal(const unsigned char *buf, long n, seal *s)
{
    rd r = { buf, buf + n }, in, sub;
    el top, hdr, prop, pic, e;
    if (!expect(&r, &top, T_SEQ))
        return DZ_ERR_FORMAT;
    in = inside(&top);
    if (!expect(&in, &s->sealInfo, T_SEQ) || !expect(&in, &s->makerCert, T_OCT)
        || !expect(&in, &s->alg, T_OID) || !expect(&in, &s->signedValue, T_BIT))
        return DZ_ERR_FORMAT;
    in = inside(&s->sealInfo);
    if (!expect(&in, &hdr, T_SEQ) || !expect(&in, &s->esId, T_IA5)
        || !expect(&in, &prop, T_SEQ) || !expect(&in, &pic, T_SEQ))
        return DZ_ERR_FORMAT;
    sub = inside(&hdr);
    if (!expect(&sub, &s->id, T_IA5) || !next(&sub, &e) || !int_val(&e, &s->version)
        || !expect(&sub, &s->vid, T_IA5))
        return DZ_ERR_FORMAT;
    sub = inside(&prop);
    if (!next(&sub, &e) || !int_val(&e, &s->type) || !expect(&sub, &s->name, T_UTF8)
        || !next(&sub, &e) || !int_val(&e, &s->certListType)
        || !expect(&sub, &s->certList, T_SEQ) || !expect(&sub, &s->created, T_GTIME)
        || !expect(&sub, &s->vStart, T_GTIME) || !expect(&sub, &s->vEnd, T_GTIME))
        return DZ_ERR_FORMAT;
    sub = inside(&pic);
    if (!expect(&sub, &s->picType, T_IA5) || !expect(&sub, &s->picData, T_OCT)
        || !next(&sub, &e) || !int_val(&e, &s->width) || !next(&sub, &e) || !int_val(&e, &s->height))
        return DZ_ERR_FORMAT;
    return DZ_OK;
}

/* The maker's SM2 signature over the SES_SealInfo DER. */
static int check_seal_sign(const seal *s)
{
    const unsigned char *p = s->makerCert.v;
    X509 *x = d2i_X509(NULL, &p, s->makerCert.len);
    int ok;
    if (x == NULL)
        return DZ_ERR_FORMAT;
    ok = s->signedValue.len > 1
         && sm2_verify(X509_get0_pubkey(x), s->sealInfo.tlv, s->sealInfo.tlvLen,
                       s->signedValue.v + 1, s->signedValue.len - 1);
    X509_free(x);
    return ok ? DZ_OK : DZ_ERR_SEALSIGN;
}

int yzParseEx(int GMorGB, const unsigned char *esInData, int esInDataLen,
              int *cipher_choice, int *format_choice, unsigned char *rootCert, int *rootCertLen,
              unsigned char *head_ID, int *head_IDLen, int *head_version,
              unsigned char *head_Vid, int *head_VidLen, unsigned char *out_esID, int *out_esIDLen,
              int *pro_type, unsigned char *pro_name, int *pro_nameLen, int *pro_certListType,
              unsigned char *pro_certList, int *pro_certListLen,
              unsigned char *pro_createDate, int *pro_createDateLen,
              unsigned char *pro_validStart, int *pro_validStartLen,
              unsigned char *pro_validEnd, int *pro_validEndLen,
              unsigned char *pic_type, int *pic_typeLen, unsigned char *pic_data, int *pic_dataLen,
              int *pic_width, int *pic_height,
              unsigned char *cust_smuInfo, int *cust_smuInfoLen, int *cust_smuInfoFF,
              unsigned char *cust_minorityName, int *cust_minorityNameLen, int *cust_minorityNameFF,
              unsigned char *cust_englishName, int *cust_englishNameLen, int *cust_englishNameFF)
{
    seal s;
    long n;
    unsigned char *buf;
    int rc;
    (void)GMorGB; (void)cust_smuInfo; (void)cust_minorityName; (void)cust_englishName;
    if (esInData == NULL || esInDataLen <= 0 || cipher_choice == NULL || format_choice == NULL
        || head_version == NULL || pro_type == NULL || pro_certListType == NULL
        || pic_width == NULL || pic_height == NULL || cust_smuInfoLen == NULL
        || cust_smuInfoFF == NULL || cust_minorityNameLen == NULL || cust_minorityNameFF == NULL
        || cust_englishNameLen == NULL || cust_englishNameFF == NULL)
        return DZ_ERR_PARAM;
    buf = der_padded_copy(esInData, esInDataLen, &n);
    if (buf == NULL)
        return DZ_ERR_FORMAT;
    rc = parse_seal(buf, n, &s);
    if (rc == DZ_OK && s.certListType != 1)
        rc = DZ_ERR_FORMAT;
    if (rc == DZ_OK)
        rc = check_seal_sign(&s);
    if (rc == DZ_OK) {
        /* the certificate list: each listed certificate's DER, one after another */
        wr certs = {0};
        rd r = inside(&s.certList);
        el c;
        while (rc == DZ_OK && r.p < r.end) {
            if (expect(&r, &c, T_OCT))
                w_raw(&certs, c.v, c.len);
            else
                rc = DZ_ERR_FORMAT;
        }
        if (rc == DZ_OK)
            rc = out_wr(&certs, pro_certList, pro_certListLen);
        else
            free(certs.b);
    }
    if (rc == DZ_OK) rc = put(rootCert, rootCertLen, s.makerCert.v, s.makerCert.len);
    if (rc == DZ_OK) rc = put(head_ID, head_IDLen, s.id.v, s.id.len);
    if (rc == DZ_OK) rc = put(head_Vid, head_VidLen, s.vid.v, s.vid.len);
    if (rc == DZ_OK) rc = put(out_esID, out_esIDLen, s.esId.v, s.esId.len);
    if (rc == DZ_OK) rc = put(pro_name, pro_nameLen, s.name.v, s.name.len);
    if (rc == DZ_OK) rc = put_time14(pro_createDate, pro_createDateLen, &s.created);
    if (rc == DZ_OK) rc = put_time14(pro_validStart, pro_validStartLen, &s.vStart);
    if (rc == DZ_OK) rc = put_time14(pro_validEnd, pro_validEndLen, &s.vEnd);
    if (rc == DZ_OK) rc = put(pic_type, pic_typeLen, s.picType.v, s.picType.len);
    if (rc == DZ_OK) rc = put(pic_data, pic_dataLen, s.picData.v, s.picData.len);
    if (rc == DZ_OK) {
        *cipher_choice = s.alg.len == sizeof OID_SM2SM3
                         && memcmp(s.alg.v, OID_SM2SM3, sizeof OID_SM2SM3) == 0 ? 1 : 0;
        *format_choice = 0;
        *head_version = s.version;
        *pro_type = s.type;
        *pro_certListType = s.certListType;
        *pic_width = s.width;
        *pic_height = s.height;
        *cust_smuInfoLen = *cust_minorityNameLen = *cust_englishNameLen = 0;
        *cust_smuInfoFF = *cust_minorityNameFF = *cust_englishNameFF = 0;
    }
    free(buf);
    return rc;
}

/* ---- the signature ---- */
int qzMakeTbsData(int version, const unsigned char *eseal, int esealLen,
                  const char *GeneralizedTime, int GeneralizedTimeLen,
                  const unsigned char *dataHash, int dataHashLen,
                  const unsigned char *propertyInfo, int propertyInfoLen,
                  const unsigned char *extDatas, int extDatasLen,
                  unsigned char *outValue, int *out_len)
{
    wr body = {0}, tbs = {0};
    char t[15];
    long sealLen;
    unsigned char *sealCopy;
    if (eseal == NULL || esealLen <= 0 || GeneralizedTime == NULL || dataHash == NULL
        || dataHashLen < 0 || propertyInfoLen < 0 || extDatasLen < 0
        || (propertyInfoLen > 0 && propertyInfo == NULL) || (extDatasLen > 0 && extDatas == NULL))
        return DZ_ERR_PARAM;
    if (GeneralizedTimeLen != 14 || (int)strlen(GeneralizedTime) < 14)
        return DZ_ERR_TIME;
    for (int i = 0; i < 14; i++)
        if (GeneralizedTime[i] < '0' || GeneralizedTime[i] > '9')
            return DZ_ERR_TIME;
    memcpy(t, GeneralizedTime, 14);
    t[14] = 'Z';
    sealCopy = der_padded_copy(eseal, esealLen, &sealLen);
    if (sealCopy == NULL || sealCopy[0] != T_SEQ) {
        free(sealCopy);
        return DZ_ERR_FORMAT;
    }
    w_int(&body, version);
    w_raw(&body, sealCopy, sealLen);
    w_tlv(&body, T_GTIME, t, 15, 0);
    w_tlv(&body, T_BIT, dataHash, dataHashLen, 1);
    w_tlv(&body, T_IA5, propertyInfo, propertyInfoLen, 0);
    if (extDatasLen > 0)
        w_raw(&body, extDatas, extDatasLen);
    w_tlv(&tbs, T_SEQ, body.b, body.n, 0);
    free(body.b);
    free(sealCopy);
    return out_wr(&tbs, outValue, out_len);
}

int qzMake(int format_choice, const unsigned char *tbscert, int tbscertlen,
           const unsigned char *dzyzCer, int dzyzCer_len, int signalgid,
           const unsigned char *signaturevalue, int signlen,
           const unsigned char *timeStamp, int timeStamplen,
           unsigned char *outValue, int *outlen)
{
    wr body = {0}, sig = {0};
    long tbsLen;
    unsigned char *tbs;
    (void)format_choice; (void)signalgid;
    if (tbscert == NULL || tbscertlen <= 0 || dzyzCer == NULL || dzyzCer_len <= 0
        || signaturevalue == NULL || signlen <= 0 || timeStamplen < 0
        || (timeStamplen > 0 && timeStamp == NULL))
        return DZ_ERR_PARAM;
    tbs = der_padded_copy(tbscert, tbscertlen, &tbsLen);
    if (tbs == NULL || tbs[0] != T_SEQ) {
        free(tbs);
        return DZ_ERR_FORMAT;
    }
    w_raw(&body, tbs, tbsLen);
    w_tlv(&body, T_OCT, dzyzCer, dzyzCer_len, 0);
    w_tlv(&body, T_OID, OID_SM2SM3, sizeof OID_SM2SM3, 0);
    w_tlv(&body, T_BIT, signaturevalue, signlen, 1);
    if (timeStamplen > 0)
        w_tlv(&body, T_TS, timeStamp, timeStamplen, 1);
    w_tlv(&sig, T_SEQ, body.b, body.n, 0);
    free(body.b);
    free(tbs);
    return out_wr(&sig, outValue, outlen);
}

typedef struct {
    el tbs, cert, alg, sig, ts;
    int hasTs;
    el eseal, time, hash, prop, ext;
    int hasExt, version;
} signature;

static int parse_signature(const unsigned char *buf, long n, signature *s)
{
    rd r = { buf, buf + n }, in;
    el top, e;
    if (!expect(&r, &top, T_SEQ))
        return DZ_ERR_FORMAT;
    in = inside(&top);
    if (!expect(&in, &s->tbs, T_SEQ) || !expect(&in, &s->cert, T_OCT)
        || !expect(&in, &s->alg, T_OID) || !expect(&in, &s->sig, T_BIT))
        return DZ_ERR_FORMAT;
    s->hasTs = next(&in, &s->ts);
    if (s->hasTs && s->ts.tag != T_TS)
        return DZ_ERR_FORMAT;
    in = inside(&s->tbs);
    if (!next(&in, &e) || !int_val(&e, &s->version) || !expect(&in, &s->eseal, T_SEQ)
        || !expect(&in, &s->time, T_GTIME) || s->time.len < 14
        || !expect(&in, &s->hash, T_BIT) || !expect(&in, &s->prop, T_IA5))
        return DZ_ERR_FORMAT;
    s->hasExt = next(&in, &s->ext);
    return DZ_OK;
}

int qzParse(const unsigned char *qzInData, int qzInDataLen, int *out_cipher_choice,
            int *out_format_choice, unsigned char *out_dzyzSelfCert, int *out_dzyzSelfCertLen,
            unsigned char *out_timeStamp, int *out_timeStamplen, int *version,
            unsigned char *eseal, int *esealLen, unsigned char *GeneralizedTime,
            int *GeneralizedTimeLen, unsigned char *dataHash, int *dataHashLen,
            unsigned char *propertyInfo, int *propertyInfoLen,
            unsigned char *extDatas, int *extDatasLen)
{
    signature s;
    long n;
    unsigned char *buf;
    char t[20];
    int rc;
    if (qzInData == NULL || qzInDataLen <= 0 || out_cipher_choice == NULL
        || out_format_choice == NULL || version == NULL)
        return DZ_ERR_PARAM;
    buf = der_padded_copy(qzInData, qzInDataLen, &n);
    if (buf == NULL)
        return DZ_ERR_FORMAT;
    rc = parse_signature(buf, n, &s);
    if (rc == DZ_OK) {
        const unsigned char *g = s.time.v; /* yyyyMMddHHmmss -> yyyy-MM-dd HH:mm:ss */
        snprintf(t, sizeof t, "%.4s-%.2s-%.2s %.2s:%.2s:%.2s", g, g + 4, g + 6, g + 8, g + 10, g + 12);
        *out_cipher_choice = s.alg.len == sizeof OID_SM2SM3
                             && memcmp(s.alg.v, OID_SM2SM3, sizeof OID_SM2SM3) == 0 ? 1 : 0;
        *out_format_choice = 0;
        *version = s.version;
        rc = put(out_dzyzSelfCert, out_dzyzSelfCertLen, s.cert.v, s.cert.len);
    }
    if (rc == DZ_OK)
        rc = s.hasTs ? put_bits(out_timeStamp, out_timeStamplen, &s.ts)
                     : put(out_timeStamp, out_timeStamplen, "", 0);
    if (rc == DZ_OK) rc = put(eseal, esealLen, s.eseal.tlv, s.eseal.tlvLen);
    if (rc == DZ_OK) rc = put(GeneralizedTime, GeneralizedTimeLen, t, 19);
    if (rc == DZ_OK) rc = put_bits(dataHash, dataHashLen, &s.hash);
    if (rc == DZ_OK) rc = put(propertyInfo, propertyInfoLen, s.prop.v, s.prop.len);
    if (rc == DZ_OK)
        rc = s.hasExt ? put(extDatas, extDatasLen, s.ext.tlv, s.ext.tlvLen)
                      : put(extDatas, extDatasLen, "", 0);
    free(buf);
    return rc;
}

int qzSplit(const unsigned char *cer, int cer_len, unsigned char *TBSCer, int *TBSCer_len,
            unsigned char *dzyzSelfCer, int *dzyzSelfCer_len, unsigned char *signal, int *signal_len,
            unsigned char *sign_result, int *sign_resultlen, unsigned char *timeStamp,
            int *timeStamplen, int *format_choice)
{
    signature s;
    long n;
    unsigned char *buf;
    char oid[64];
    int rc;
    if (cer == NULL || cer_len <= 0 || format_choice == NULL)
        return DZ_ERR_PARAM;
    buf = der_padded_copy(cer, cer_len, &n);
    if (buf == NULL)
        return DZ_ERR_FORMAT;
    rc = parse_signature(buf, n, &s);
    if (rc == DZ_OK) {
        /* the algorithm as dotted text, e.g. 1.2.156.10197.1.501 */
        const unsigned char *p = s.alg.tlv;
        ASN1_OBJECT *o = d2i_ASN1_OBJECT(NULL, &p, s.alg.tlvLen);
        if (o == NULL || OBJ_obj2txt(oid, sizeof oid, o, 1) <= 0)
            rc = DZ_ERR_FORMAT;
        ASN1_OBJECT_free(o);
    }
    if (rc == DZ_OK) rc = put(TBSCer, TBSCer_len, s.tbs.tlv, s.tbs.tlvLen);
    if (rc == DZ_OK) rc = put(dzyzSelfCer, dzyzSelfCer_len, s.cert.v, s.cert.len);
    if (rc == DZ_OK) rc = put(signal, signal_len, oid, (long)strlen(oid));
    if (rc == DZ_OK) rc = put_bits(sign_result, sign_resultlen, &s.sig);
    if (rc == DZ_OK)
        rc = s.hasTs ? put_bits(timeStamp, timeStamplen, &s.ts) : put(timeStamp, timeStamplen, "", 0);
    if (rc == DZ_OK)
        *format_choice = 0;
    free(buf);
    return rc;
}

/* ---- the encrypted seal file ---- */
#define EF_PARTS 17

int EncFilesplit(const unsigned char *efFromGA, int efFromGA_len,
                 unsigned char *p1, int *l1, unsigned char *p2, int *l2, unsigned char *p3, int *l3,
                 unsigned char *p4, int *l4, unsigned char *p5, int *l5, unsigned char *p6, int *l6,
                 unsigned char *p7, int *l7, unsigned char *p8, int *l8, unsigned char *p9, int *l9,
                 unsigned char *p10, int *l10, unsigned char *p11, int *l11,
                 unsigned char *p12, int *l12, unsigned char *p13, int *l13,
                 unsigned char *p14, int *l14, unsigned char *p15, int *l15,
                 unsigned char *p16, int *l16, unsigned char *esData, int *esData_len)
{
    unsigned char *out[EF_PARTS] = { p1, p2, p3, p4, p5, p6, p7, p8, p9, p10, p11, p12, p13,
                                     p14, p15, p16, esData };
    int *lens[EF_PARTS] = { l1, l2, l3, l4, l5, l6, l7, l8, l9, l10, l11, l12, l13,
                            l14, l15, l16, esData_len };
    el parts[EF_PARTS], top;
    long n;
    unsigned char *buf;
    rd r, in;
    int rc = DZ_OK;
    if (efFromGA == NULL || efFromGA_len <= 0)
        return DZ_ERR_PARAM;
    buf = der_padded_copy(efFromGA, efFromGA_len, &n);
    if (buf == NULL)
        return DZ_ERR_FORMAT;
    r.p = buf;
    r.end = buf + n;
    if (!expect(&r, &top, T_SEQ))
        rc = DZ_ERR_FORMAT;
    in = inside(&top);
    for (int i = 0; rc == DZ_OK && i < EF_PARTS; i++)
        if (!expect(&in, &parts[i], T_OCT))
            rc = DZ_ERR_FORMAT;
    for (int i = 0; rc == DZ_OK && i < EF_PARTS; i++)
        rc = put(out[i], lens[i], parts[i].v, parts[i].len);
    free(buf);
    return rc;
}
