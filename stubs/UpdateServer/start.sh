#!/usr/bin/env bash
# Starts the stand-in update server on https://localhost:PORT (default 7443), serving ./data.
# Usage: start.sh [PORT] [--data DIR]   |   start.sh --setup-only
# At the first start it makes a CA and a certificate for DNS:localhost with openssl and puts the
# CA into the system store (update-ca-certificates) and Mono's (cert-sync). Nothing of
# it is committed: it lives in $DORVIRA_STANDIN_TLS (default /var/tmp/dorvira-standin-tls).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
tls=${DORVIRA_STANDIN_TLS:-/var/tmp/dorvira-standin-tls}
store=/usr/local/share/ca-certificates/dorvira-standin-ca.crt

if [ ! -f "$tls/localhost.key" ] || ! cmp -s "$tls/ca.crt" "$store"; then
  mkdir -p "$tls"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=DorviRa stand-in CA" \
    -keyout "$tls/ca.key" -out "$tls/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$tls/localhost.key" -out "$tls/localhost.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost\nextendedKeyUsage=serverAuth\n' > "$tls/ext.cnf"
  openssl x509 -req -in "$tls/localhost.csr" -CA "$tls/ca.crt" -CAkey "$tls/ca.key" -CAcreateserial \
    -days 3650 -extfile "$tls/ext.cnf" -out "$tls/localhost.crt" 2>/dev/null
  cp "$tls/ca.crt" "$store"
  update-ca-certificates --fresh >/dev/null 2>&1
  # Mono keeps its own copy of the store; the hook does not always refresh it.
  if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt; fi
fi
dotnet build "$here" -c Release -v q -nologo >/dev/null
[ "${1:-}" = "--setup-only" ] && exit 0

port=${1:-7443}
[ $# -gt 0 ] && shift
exec dotnet "$here/bin/Release/net10.0/UpdateServer.dll" --urls "https://localhost:$port" \
  --Kestrel:Certificates:Default:Path="$tls/localhost.crt" --Kestrel:Certificates:Default:KeyPath="$tls/localhost.key" \
  --Logging:LogLevel:Default=Warning "$@"
