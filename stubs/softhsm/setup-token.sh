#!/usr/bin/env bash
# Stand-in for the USB token and its PKCS#11 driver: a SoftHSM2 token at slot ID 1 (where
# XMLPkcs11.openConnection looks) holding an RSA key pair and that key's X.509 certificate.
# Usage: setup-token.sh <folder> [user PIN]
# It writes <folder>/softhsm2.conf and its tokens under <folder>; export SOFTHSM2_CONF=<folder>/softhsm2.conf
# before loading /usr/lib/softhsm/libsofthsm2.so. The certificate is also left in <folder>/cert.der.
set -euo pipefail
dir=$(realpath -m "$1")
pin=${2:-12345678}
module=/usr/lib/softhsm/libsofthsm2.so
mkdir -p "$dir/tokens"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > "$dir/softhsm2.conf"
export SOFTHSM2_CONF="$dir/softhsm2.conf"

# SoftHSM numbers an initialised token by the last 8 hex digits of its serial, and the free slot by the
# count of tokens: with two tokens the free slot is 2, and the first token's serial is set to end in 1.
softhsm2-util --init-token --free --label signing --pin "$pin" --so-pin "so-$pin" > /dev/null
softhsm2-util --init-token --free --label spare --pin "$pin" --so-pin "so-$pin" > /dev/null
serial=$(softhsm2-util --show-slots | awk '/Serial number:/ {s=$3} /Label:/ && $2=="signing" {print s}')
object=$(grep -l "$serial" "$dir"/tokens/*/token.object)
perl -pi -e "s/$serial/${serial:0:8}00000001/" "$object"

openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$dir/key.pem" 2> /dev/null
openssl req -new -x509 -key "$dir/key.pem" -subj "/CN=Token Signer/O=Daltatix Tests" -days 365 -outform DER -out "$dir/cert.der"
softhsm2-util --import "$dir/key.pem" --token signing --label signing-key --id 01 --pin "$pin" > /dev/null
pkcs11-tool --module "$module" --token-label signing --login --pin "$pin" \
  --write-object "$dir/cert.der" --type cert --id 01 --label signing-cert > /dev/null
rm "$dir/key.pem"
