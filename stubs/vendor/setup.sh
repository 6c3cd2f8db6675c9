#!/usr/bin/env bash
# Sets up the vendor stand-in (run as root): its state folder with a CA made here, the server's
# certificate for stickers-vendor.example and the stand-in's own signing key; the CA trusted by
# the system and by Mono; and the hosts line that points stickers-vendor.example at this machine.
set -e
state=${1:-$HOME/.cache/wxsticker-stubs/vendor}
mkdir -p "$state"
cd "$state"
if [ ! -f server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Stickers Vendor Stand-in CA" \
        -keyout ca.key -out ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=stickers-vendor.example" -keyout server.key -out server.csr 2>/dev/null
    printf 'subjectAltName=DNS:stickers-vendor.example\n' > san.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile san.ext -out server.crt 2>/dev/null
    openssl genrsa -out sign.pem 2048 2>/dev/null
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/stickers-vendor-stand-in.crt; then
    cp ca.crt /usr/local/share/ca-certificates/stickers-vendor-stand-in.crt
    update-ca-certificates >/dev/null
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
grep -q 'stickers-vendor.example' /etc/hosts || echo '127.0.0.1 stickers-vendor.example' >> /etc/hosts
