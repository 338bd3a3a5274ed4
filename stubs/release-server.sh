#!/usr/bin/env bash
# Stand-in for the release server at learning.example (a WordPress plugin, pc-release), which can't be
# had here. Serves one update zip and its manifest over https on this machine with Debian's openssl.
# Usage: stubs/release-server.sh UPDATE.zip VERSION (as root: port 443, /etc/hosts and the CA store)
set -euo pipefail
zip=$(realpath "$1") version=$2
state=${XDG_STATE_HOME:-$HOME/.local/state}/velrilia-release-server
mkdir -p "$state"
cd "$state"
# The CA is made once and kept: Mono files a CA under the hash of its name, so a fresh one of the
# same name would be refused every other start.
if [ ! -f ca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=learning.example stand-in CA" -keyout ca.key -out ca.crt
    openssl req -newkey rsa:2048 -nodes -subj "/CN=learning.example" -keyout server.key -out server.csr
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -out server.crt \
        -extfile <(printf 'subjectAltName=DNS:learning.example\nextendedKeyUsage=serverAuth\n')
    cp ca.crt /usr/local/share/ca-certificates/learning-example-stand-in.crt
    update-ca-certificates
fi
grep -q '[[:space:]]learning\.example\([[:space:]]\|$\)' /etc/hosts || echo '127.0.0.1 learning.example' >> /etc/hosts
name=velrilia-pc-$version
rm -rf www
mkdir -p www/wp-json/pc-release/v1 www/wp-content/plugins/pc-release
cp "$zip" "www/wp-content/plugins/pc-release/$name-update.zip"
printf '{"version":"%s","bytes":%s,"sha256":"%s","url":"https://learning.example/wp-content/plugins/pc-release/%s-update.zip"}' \
    "$version" "$(stat -c %s "$zip")" "$(sha256sum "$zip" | cut -d' ' -f1)" "$name" > www/wp-json/pc-release/v1/release
cd www
exec openssl s_server -accept 443 -WWW -cert ../server.crt -key ../server.key
