#!/usr/bin/env bash
# Stand-in for the user's DSC, a USB token: a test certificate with its private key, issued by a test CA,
# put in the current user's Mono certificate store (My). Does nothing when it is already there.
# It also puts an expired DSC (CN=Expired Signer) in a store of its own, under $XDG_CONFIG_HOME/expired-dsc,
# for the tests of a run with an expired certificate.
set -e
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
cd "$dir"
if ! certmgr -list -c My 2>/dev/null | grep -q "CN=Test Signer"; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 365 -subj "/CN=Test CA" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -keyout dsc.key -out dsc.csr -subj "/CN=Test Signer" 2>/dev/null
    openssl x509 -req -in dsc.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out dsc.crt -days 365 2>/dev/null
    openssl pkcs12 -export -in dsc.crt -inkey dsc.key -out dsc.pfx -passout pass:test \
        -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
    certmgr -add -c -p test My dsc.pfx
fi
expired="${XDG_CONFIG_HOME:-$HOME/.config}/expired-dsc"
if ! XDG_CONFIG_HOME="$expired" certmgr -list -c My 2>/dev/null | grep -q "CN=Expired Signer"; then
    printf '[ca]\ndefault_ca=c\n[c]\ndatabase=index.txt\nnew_certs_dir=.\nserial=serial\npolicy=p\ndefault_md=sha256\n[p]\ncommonName=supplied\n' > ca.cnf
    touch index.txt
    echo 01 > serial
    openssl req -newkey rsa:2048 -nodes -keyout old.key -out old.csr -subj "/CN=Expired Signer" 2>/dev/null
    openssl ca -batch -config ca.cnf -selfsign -keyfile old.key -in old.csr -startdate 20250101000000Z -enddate 20250102000000Z -out old.crt 2>/dev/null
    openssl pkcs12 -export -in old.crt -inkey old.key -out old.pfx -passout pass:test \
        -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
    XDG_CONFIG_HOME="$expired" certmgr -add -c -p test My old.pfx
fi
