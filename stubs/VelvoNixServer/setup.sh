#!/bin/bash
# Sets up and starts the stand-in of the VelvoNix service and its update site, which can't be had
# here, after installing the Debian packages the project runs with. Run as root, with the users as
# arguments: setup.sh name:password ...
# Makes (once) a certificate for the service's names and localhost, trusted by the system and Mono,
# maps the names to 127.0.0.1 in /etc/hosts, builds the server and (re)starts it on port 443.
# Home: ${VELVONIX_HOME:-/tmp/velvonix}, with site/ (update site), storage/ (uploads), server.log.
set -e
here=$(cd "$(dirname "$0")" && pwd)
home=${VELVONIX_HOME:-/tmp/velvonix}
names="api.velvonix.com www.velvonix.com editor.velvonix.com editor.publisher.example www.publisher.example"
crt=/usr/local/share/ca-certificates/velvonix-stand-in.crt
# The server keeps its users, maps and layers in memory, so files stored by an earlier one go.
rm -rf "$home/storage"
mkdir -p "$home/site" "$home/storage"

# What a new machine lacks: Mono with WinForms and Xvfb to run the add-in, and the stand-in's tools.
missing=
for p in openssl curl ca-certificates-mono mono-runtime mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth; do
    dpkg -s $p >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get install -y $missing || { apt-get update && apt-get install -y $missing; }
fi

if [ ! -f "$home/cert.pfx" ] || ! cmp -s "$home/cert.crt" "$crt"; then
    san="DNS:localhost"
    for n in $names; do san="$san,DNS:$n"; done
    # A new subject each time, so Mono's store (files named by subject) drops the old certificate.
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=VelvoNix stand-in $(date +%s)" \
        -addext "subjectAltName=$san" -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=digitalSignature,keyEncipherment,keyCertSign" -addext "extendedKeyUsage=serverAuth" \
        -keyout "$home/cert.key" -out "$home/cert.crt"
    openssl pkcs12 -export -in "$home/cert.crt" -inkey "$home/cert.key" -out "$home/cert.pfx" -passout pass:
    cp "$home/cert.crt" "$crt"
    update-ca-certificates
fi

grep -q " api.velvonix.com" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts

dotnet build "$here/VelvoNixServer.csproj" -c Release -nologo -v q
if [ -f "$home/server.pid" ] && kill "$(cat "$home/server.pid")" 2>/dev/null; then
    while kill -0 "$(cat "$home/server.pid")" 2>/dev/null; do sleep 0.2; done
fi
setsid nohup sh -c 'echo $$ > "$0/server.pid"; dll=$1; shift; exec dotnet "$dll" --site "$0/site" --storage "$0/storage" --cert "$0/cert.pfx" "$@"' \
    "$home" "$here/bin/Release/net10.0/VelvoNixServer.dll" "$@" > "$home/server.log" 2>&1 < /dev/null &

for i in $(seq 60); do
    sleep 0.5
    kill -0 "$(cat "$home/server.pid")" 2>/dev/null || break
    if curl -s -o /dev/null https://api.velvonix.com/extensions/arcmap/version; then
        echo "VelvoNix stand-in running (log: $home/server.log)"
        exit 0
    fi
done
echo "The VelvoNix stand-in did not answer on https://api.velvonix.com; see $home/server.log" >&2
exit 1
