#!/usr/bin/env bash
# Stands in for the data of a USB key and of a seal-making authority (test data only).
# Usage: make-ukey.sh OUTDIR
# Makes, with the openssl command line, OUTDIR/ukey/ (read by libCryptlib.so: the key stand-in):
#   sm2_root.cer sm2_ca.cer          SM2 root CA and issuing CA (DER; keys .key, PEM)
#   sm2_sign.cer sm2_sign.key        the key's SM2 certificate (by the issuing CA) and key
#   sm2_other.cer sm2_other.key      another SM2 user certificate, listed by nocert.seal
#   rsa_root.cer rsa_ca.cer          RSA root CA and CA
#   rsa_sign.cer rsa_sign.key        the key's RSA certificate and key
#   maker.cer maker.key              the seal maker's SM2 certificate (by the SM2 issuing CA)
#   seal.png                         the seal picture (red seal on white, 120x120)
#   good.seal                        SESeal whose cert list holds sm2_sign.cer
#   nocert.seal                      SESeal whose cert list holds only sm2_other.cer
#   expired.seal                     SESeal as good.seal, but validEnd in the past (2021)
#   eseal.dat                        the encrypted seal file the key holds, around good.seal
#   pin.txt                          the key's PIN: 123456
# and OUTDIR/DZQZCert/root1.cer caroot1.cer (SM2 root, SM2 issuing CA), root2.cer caroot2.cer (RSA).
# The DER layouts are those described at the top of stubs/native/dzqzclt.c. SM2 signatures use SM3
# and the default user id 1234567812345678. Does nothing when OUTDIR/ukey already exists.
set -euo pipefail

OUT=${1:?usage: make-ukey.sh OUTDIR}
mkdir -p "$OUT"
OUT=$(cd "$OUT" && pwd)

copy_anchors() {
    mkdir -p "$OUT/DZQZCert"
    cp -p "$OUT/ukey/sm2_root.cer" "$OUT/DZQZCert/root1.cer"
    cp -p "$OUT/ukey/sm2_ca.cer" "$OUT/DZQZCert/caroot1.cer"
    cp -p "$OUT/ukey/rsa_root.cer" "$OUT/DZQZCert/root2.cer"
    cp -p "$OUT/ukey/rsa_ca.cer" "$OUT/DZQZCert/caroot2.cer"
}

if [ -d "$OUT/ukey" ]; then
    copy_anchors
    exit 0
fi

W=$(mktemp -d "$OUT/.ukey.XXXXXX")
trap 'rm -rf "$W"' EXIT
cd "$W"

ID="distid:1234567812345678"
cat > ext.cnf <<'EOF'
[req]
distinguished_name = dn
[dn]
[ca]
basicConstraints = critical,CA:TRUE
keyUsage = critical,keyCertSign,cRLSign
subjectKeyIdentifier = hash
[user]
basicConstraints = CA:FALSE
keyUsage = critical,digitalSignature,nonRepudiation
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
EOF

serial() { echo "0x$(openssl rand -hex 8)"; }
hex() { od -An -v -tx1 "$1" | tr -d ' \n'; }

# root NAME ALG SUBJECT: a self-signed CA
root() {
    local opts=(-sha256)
    if [ "$2" = sm2 ]; then
        openssl genpkey -algorithm SM2 -out "$1.key" 2>/dev/null
        opts=(-sm3 -sigopt "$ID")
    else
        openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$1.key" 2>/dev/null
    fi
    openssl req -new -x509 -config ext.cnf -extensions ca -key "$1.key" "${opts[@]}" \
        -subj "$3" -days 7300 -set_serial "$(serial)" -outform DER -out "$1.cer"
}

# issue NAME ALG SUBJECT ISSUER EXT DAYS: a certificate signed by ISSUER
issue() {
    local opts=(-sha256) vfy=()
    if [ "$2" = sm2 ]; then
        openssl genpkey -algorithm SM2 -out "$1.key" 2>/dev/null
        opts=(-sm3 -sigopt "$ID")
        vfy=(-vfyopt "$ID")
    else
        openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$1.key" 2>/dev/null
    fi
    openssl req -new -config ext.cnf -key "$1.key" "${opts[@]}" -subj "$3" -out "$1.csr"
    openssl x509 -req -in "$1.csr" "${vfy[@]}" -CA "$4.cer" -CAform DER -CAkey "$4.key" \
        "${opts[@]}" -extfile ext.cnf -extensions "$5" -days "$6" -set_serial "$(serial)" \
        -outform DER -out "$1.cer" 2>/dev/null
    rm -f "$1.csr"
}

root sm2_root sm2 "/C=CN/O=DZQZ Test/CN=DZQZ Test SM2 Root CA"
issue sm2_ca sm2 "/C=CN/O=DZQZ Test/CN=DZQZ Test SM2 CA" sm2_root ca 5475
issue sm2_sign sm2 "/C=CN/O=DZQZ Test/CN=DZQZ Test Signer" sm2_ca user 3650
issue sm2_other sm2 "/C=CN/O=DZQZ Test/CN=DZQZ Other Signer" sm2_ca user 3650
issue maker sm2 "/C=CN/O=DZQZ Test/CN=DZQZ Test Seal Maker" sm2_ca user 3650
root rsa_root rsa "/C=CN/O=DZQZ Test/CN=DZQZ Test RSA Root CA"
issue rsa_ca rsa "/C=CN/O=DZQZ Test/CN=DZQZ Test RSA CA" rsa_root ca 5475
issue rsa_sign rsa "/C=CN/O=DZQZ Test/CN=DZQZ Test RSA Signer" rsa_ca user 3650

# The seal picture: a red ring and star on white, 120x120 RGB PNG.
python3 - <<'EOF'
import math, struct, zlib
n = 120; c = n / 2
star = [(c + (50 if k % 2 == 0 else 20) * math.sin(k * math.pi / 5),
         c - (50 if k % 2 == 0 else 20) * math.cos(k * math.pi / 5)) for k in range(10)]
def inside(x, y):
    hit = False
    for i in range(10):
        (x1, y1), (x2, y2) = star[i], star[i - 1]
        if (y1 > y) != (y2 > y) and x < x1 + (y - y1) * (x2 - x1) / (y2 - y1):
            hit = not hit
    return hit
rows = b""
for y in range(n):
    rows += b"\0"
    for x in range(n):
        r = math.hypot(x + 0.5 - c, y + 0.5 - c)
        red = 52 <= r <= 58 or (r < 48 and inside(x + 0.5, (y + 0.5 - c) * 1.15 + c + 4))
        rows += b"\xd0\x10\x10" if red else b"\xff\xff\xff"
def chunk(t, d):
    return struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d) & 0xffffffff)
png = b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", n, n, 8, 2, 0, 0, 0)) \
      + chunk(b"IDAT", zlib.compress(rows, 9)) + chunk(b"IEND", b"")
open("seal.png", "wb").write(png)
EOF

# seal NAME ESID CERT VALIDSTART VALIDEND: SESeal signed by the seal maker
seal() {
    local now
    now=$(date -u +%Y%m%d%H%M%S)
    cat > info.cnf <<EOF
asn1 = SEQUENCE:sealinfo
[sealinfo]
header = SEQUENCE:header
esid = IA5STRING:$2
property = SEQUENCE:property
picture = SEQUENCE:picture
[header]
id = IA5STRING:ES
version = INTEGER:4
vid = IA5STRING:DZQZ
[property]
type = INTEGER:1
name = UTF8String:DZQZ Test Seal
certlisttype = INTEGER:1
certlist = SEQUENCE:certlist
created = GENTIME:${now}Z
validstart = GENTIME:${4}Z
validend = GENTIME:${5}Z
[certlist]
cert1 = FORMAT:HEX,OCTETSTRING:$(hex "$3")
[picture]
type = IA5STRING:PNG
data = FORMAT:HEX,OCTETSTRING:$(hex seal.png)
width = INTEGER:40
height = INTEGER:40
EOF
    openssl asn1parse -genconf info.cnf -noout -out info.der
    openssl pkeyutl -sign -rawin -digest sm3 -inkey maker.key -pkeyopt "$ID" -in info.der -out info.sig
    sed -e 's/^asn1 = SEQUENCE:sealinfo$/asn1 = SEQUENCE:seal/' info.cnf > seal.cnf
    cat >> seal.cnf <<EOF
[seal]
sealinfo = SEQUENCE:sealinfo
cert = FORMAT:HEX,OCTETSTRING:$(hex maker.cer)
alg = OID:1.2.156.10197.1.501
signature = FORMAT:HEX,BITSTRING:$(hex info.sig)
EOF
    openssl asn1parse -genconf seal.cnf -noout -out "$1"
    rm -f info.cnf info.der info.sig seal.cnf
}

START=$(date -u +%Y%m%d000000)
END=$(date -u -d '+10 years' +%Y%m%d000000)
seal good.seal DZQZ-TEST-0001 sm2_sign.cer "$START" "$END"
seal nocert.seal DZQZ-TEST-0002 sm2_other.cer "$START" "$END"
seal expired.seal DZQZ-TEST-0003 sm2_sign.cer 20200101000000 20210101000000

# The encrypted seal file: 16 descriptive parts, then the seal.
cat > ef.cnf <<EOF
asn1 = SEQUENCE:ef
[ef]
deviceCode = OCTETSTRING:DZQZ-UKEY-0001
yzmc = OCTETSTRING:DZQZ Test Seal
yzbm = OCTETSTRING:DZQZ-TEST-0001
yzzzdwbm = OCTETSTRING:DZQZ-MAKER
yzlxdm = OCTETSTRING:01
jbr_xm = OCTETSTRING:Test Agent
jbr_zjlx = OCTETSTRING:1
jbr_zjhm = OCTETSTRING:000000000000000000
zzrq = OCTETSTRING:$(date -u +%Y%m%d)
yzsydw_dwmc = OCTETSTRING:DZQZ Test
yzsydw_dwssmzwzmc = OCTETSTRING:
yzsydw_dwywmc = OCTETSTRING:DZQZ Test
yzzzdw_dwmc = OCTETSTRING:DZQZ Test Seal Maker
yzzzdw_dwssmzwzmc = OCTETSTRING:
yzzzdw_dwywmc = OCTETSTRING:DZQZ Test Seal Maker
yzsydw_tyshxydm = OCTETSTRING:000000000000000000
esData = FORMAT:HEX,OCTETSTRING:$(hex good.seal)
EOF
openssl asn1parse -genconf ef.cnf -noout -out eseal.dat
rm -f ef.cnf ext.cnf

printf '123456\n' > pin.txt

chmod 755 "$W"
# another run may have finished first: keep its folder
mv -T "$W" "$OUT/ukey" 2>/dev/null || rm -rf "$W"
trap - EXIT
copy_anchors
