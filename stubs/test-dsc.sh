#!/usr/bin/env bash
# Stand-in for the user's DSC, a USB token: a test certificate with its private key, issued by a test CA,
# put in the current user's Mono certificate store (My). Does nothing when it is already there.
set -e
if certmgr -list -c My 2>/dev/null | grep -q "CN=Test Signer"; then
    exit 0
fi
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 365 -subj "/CN=Test CA" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout dsc.key -out dsc.csr -subj "/CN=Test Signer" 2>/dev/null
openssl x509 -req -in dsc.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out dsc.crt -days 365 2>/dev/null
openssl pkcs12 -export -in dsc.crt -inkey dsc.key -out dsc.pfx -passout pass:test \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c -p test My dsc.pfx
