#!/usr/bin/env bash
# Starts the app as a resident would use it here: builds, starts the portal stand-in (an HTTPS
# proxy on 127.0.0.1), then the phone stand-in with HTTPS_PROXY and SSL_CERT_FILE pointing at it.
# Usage: bash stubs/start.sh [PHONE_DATA_FOLDER]   (a new folder is a fresh phone; default phone-data)
set -euo pipefail
cd "$(dirname "$0")/.."
data=${1:-phone-data}
port=${PORTAL_PORT:-8877}
mkdir -p "$data"
cert=$(cd "$data" && pwd)/portal-cert.pem
dotnet build stubs/Portal/Portal.csproj -v q -nologo >/dev/null
dotnet build stubs/Phone/Phone.csproj -v q -nologo >/dev/null
dotnet stubs/Portal/bin/Debug/net10.0/Portal.dll --port "$port" --cert "$cert" > "$data/portal.log" 2>&1 &
portal=$!
trap 'kill $portal 2>/dev/null' EXIT
for _ in $(seq 100); do [ -s "$cert" ] && grep -q listening "$data/portal.log" && break; sleep 0.1; done
echo "portal stand-in on 127.0.0.1:$port (requests, SMS and mail in $data/portal.log)"
HTTPS_PROXY=http://127.0.0.1:$port SSL_CERT_FILE=$cert dotnet stubs/Phone/bin/Debug/net10.0/Phone.dll --data "$data"
