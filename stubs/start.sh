#!/usr/bin/env bash
# Starts the stand-in for Azure AD sign-in and the Sync Server on https://localhost:$STUB_PORT
# (5443 unless STUB_PORT is set), in the background: output to stubs/stub.log, its pid in stubs/stub.pid.
# Makes its certificate and has this machine trust it first (needs root).
set -euo pipefail
cd "$(dirname "$0")"
PORT="${STUB_PORT:-5443}"
TRUSTED=/usr/local/share/ca-certificates/pridelia-sync-stub.crt

if [ ! -f localhost.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -keyout localhost.key -out localhost.crt 2>/dev/null
fi
if ! cmp -s localhost.crt "$TRUSTED"; then
  cp localhost.crt "$TRUSTED"
  update-ca-certificates >/dev/null 2>&1
fi

if [ -f stub.pid ] && kill -0 "$(cat stub.pid)" 2>/dev/null; then
  echo "stand-in already running (pid $(cat stub.pid))"
  exit 0
fi

dotnet build -v q -nologo PrideLia.Sync.Stubs.csproj >stub.log
nohup dotnet bin/Debug/net10.0/PrideLia.Sync.Stubs.dll --Port="$PORT" \
  --Logging:LogLevel:Microsoft.AspNetCore=Warning \
  --Kestrel:Certificates:Default:Path=localhost.crt \
  --Kestrel:Certificates:Default:KeyPath=localhost.key >>stub.log 2>&1 &
echo $! >stub.pid

for _ in $(seq 60); do
  if curl -sf -o /dev/null "https://localhost:$PORT/devicelogin"; then
    echo "stand-in on https://localhost:$PORT/ (pid $(cat stub.pid))"
    exit 0
  fi
  sleep 1
done
echo "stand-in did not answer; see stubs/stub.log" >&2
exit 1
