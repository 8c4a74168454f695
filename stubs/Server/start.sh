#!/usr/bin/env bash
# Starts the stand-in for the app's back end, sign-in service and web host (stubs/Server) in the
# background, unless it already answers. It points the hosts the app's code names literally at
# 127.0.0.1 (/etc/hosts), makes a local CA and a server certificate for them with openssl and
# trusts the CA system-wide (.NET on Linux reads /etc/ssl/certs), then listens on
# https://127.0.0.1:443 and http://127.0.0.1:$SERVER_HTTP_PORT (8080). Every step is idempotent.
# Certificates live outside the repository, in one place for the machine ($SERVER_CERT_DIR);
# pid and log under /tmp.
# Needs root (hosts file, CA store, port 443). Usage: stubs/Server/start.sh [extra server args]
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
HTTP_PORT="${SERVER_HTTP_PORT:-8080}"
CERT_DIR="${SERVER_CERT_DIR:-/var/lib/fensazo-stub-server/certs}"
PID_FILE=/tmp/fensazo-stub-server.pid
LOG_FILE=/tmp/fensazo-stub-server.log
# the hosts the code names: the back end and web host (Setting/Data account types), the gateway
# and authorization server (OktaAuthenticator), the device management (AirWatchClient)
HOSTS="tracking-commercial.example tracking-government.example api-qa.gateway.example api.gateway.example identity-preview.example identity.example mdm-tenant.example"

as_root() { if [ "$(id -u)" = 0 ]; then "$@"; else sudo "$@"; fi; }

# 0. the tools this script uses (a clean machine may lack them)
missing=""
command -v openssl >/dev/null 2>&1 || missing="$missing openssl"
command -v update-ca-certificates >/dev/null 2>&1 || missing="$missing ca-certificates"
command -v curl >/dev/null 2>&1 || missing="$missing curl"
if [ -n "$missing" ]; then
    as_root apt-get update -qq >/dev/null
    as_root env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $missing >/dev/null
fi

# 1. hosts file
for h in $HOSTS; do
    if ! awk -v h="$h" '$1 == "127.0.0.1" { for (i = 2; i <= NF; i++) if ($i == h) found = 1 } END { exit !found }' /etc/hosts; then
        echo "127.0.0.1 $h" | as_root tee -a /etc/hosts >/dev/null
    fi
done

# 2. local CA and server certificate (remade when the host list changes)
mkdir -p "$CERT_DIR"
if [ ! -s "$CERT_DIR/ca.key" ] || [ ! -s "$CERT_DIR/ca.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -subj "/CN=FensaZo stand-in server local CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$CERT_DIR/ca.key" -out "$CERT_DIR/ca.crt" 2>/dev/null
    rm -f "$CERT_DIR/server.crt"
fi
if [ ! -s "$CERT_DIR/server.crt" ] || [ "$(cat "$CERT_DIR/hosts" 2>/dev/null)" != "$HOSTS" ]; then
    san="IP:127.0.0.1,DNS:localhost"
    for h in $HOSTS; do san="$san,DNS:$h"; done
    printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=%s\n' "$san" > "$CERT_DIR/server.ext"
    openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=tracking-commercial.example" \
        -keyout "$CERT_DIR/server.key" -out "$CERT_DIR/server.csr" 2>/dev/null
    openssl x509 -req -sha256 -days 825 -in "$CERT_DIR/server.csr" -CA "$CERT_DIR/ca.crt" -CAkey "$CERT_DIR/ca.key" \
        -CAcreateserial -extfile "$CERT_DIR/server.ext" -out "$CERT_DIR/server.crt" 2>/dev/null
    echo "$HOSTS" > "$CERT_DIR/hosts"
fi

# 3. trust the CA system-wide
trusted=/usr/local/share/ca-certificates/fensazo-stub-server-ca.crt
if ! cmp -s "$CERT_DIR/ca.crt" "$trusted" 2>/dev/null; then
    as_root mkdir -p /usr/local/share/ca-certificates
    as_root cp "$CERT_DIR/ca.crt" "$trusted"
    as_root update-ca-certificates >/dev/null
fi

# 4. build and start, unless it already answers
if curl -fsS "http://127.0.0.1:$HTTP_PORT/ping" >/dev/null 2>&1; then
    echo "stand-in server already running (http://127.0.0.1:$HTTP_PORT)"
    exit 0
fi
dotnet build "$here/Server.csproj" -nologo -v q >/dev/null
nohup dotnet "$here/bin/Debug/net10.0/Server.dll" \
    --urls "https://127.0.0.1:443;http://127.0.0.1:$HTTP_PORT" \
    --Kestrel:Certificates:Default:Path="$CERT_DIR/server.crt" \
    --Kestrel:Certificates:Default:KeyPath="$CERT_DIR/server.key" \
    --log-requests true "$@" >"$LOG_FILE" 2>&1 &
echo $! > "$PID_FILE"
for _ in $(seq 1 60); do
    if curl -fsS "http://127.0.0.1:$HTTP_PORT/ping" >/dev/null 2>&1; then
        echo "stand-in server started: pid $(cat "$PID_FILE"), log $LOG_FILE, https://127.0.0.1:443 and http://127.0.0.1:$HTTP_PORT"
        exit 0
    fi
    if ! kill -0 "$(cat "$PID_FILE")" 2>/dev/null; then break; fi
    sleep 0.5
done
echo "stand-in server did not start; see $LOG_FILE" >&2
tail -n 20 "$LOG_FILE" >&2
exit 1
