#!/usr/bin/env bash
# Runs a command with the stand-ins up, then stops them. The stand-ins (none is the real service):
#   - SMTP server: Debian's python3-aiosmtpd on 127.0.0.1:$SMTP_PORT (default 2525); it prints each
#     mail it receives, here and into $STUB_STATE/smtp.log;
#   - Teams configuration service and download CDN: stubs/proxy.py on 127.0.0.1:$PROXY_PORT (default
#     8118), reached through HTTPS_PROXY and trusted through SSL_CERT_FILE; it serves stubs/data and
#     logs each request to $STUB_STATE/proxy.log;
#   - winget: stubs/bin/winget, first on PATH, with its packages in $STUB_STATE/winget.txt.
# Usage: stubs/run.sh COMMAND [ARGUMENTS...]   (build first: HTTPS_PROXY would catch package downloads)
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
export STUB_STATE=${STUB_STATE:-$stubs/.state} SMTP_PORT=${SMTP_PORT:-2525}
proxy_port=${PROXY_PORT:-8118}
mkdir -p "$STUB_STATE/tmp"
rm -f "$STUB_STATE/ca.pem"

/usr/bin/python3 -u -m aiosmtpd -n -l "127.0.0.1:$SMTP_PORT" > >(tee "$STUB_STATE/smtp.log") 2>&1 &
smtp=$!
python3 "$stubs/proxy.py" "$proxy_port" "$stubs/data" "$STUB_STATE" 2> "$STUB_STATE/proxy.log" &
proxy=$!
trap 'kill $smtp $proxy 2>/dev/null || true' EXIT

for _ in $(seq 100); do
  [ -s "$STUB_STATE/ca.pem" ] && (echo > "/dev/tcp/127.0.0.1/$SMTP_PORT") 2>/dev/null && break
  { kill -0 $smtp && kill -0 $proxy; } 2>/dev/null || { echo "a stand-in failed to start; see $STUB_STATE" >&2; exit 1; }
  sleep 0.1
done

# Windows runs any downloaded installer; Linux only a file with its run bit. The download keeps the
# bits of a file already at its target, so each installer's file name waits in TMPDIR with its run bit.
find "$stubs/data" -type f ! -name '*.json' -printf '%f\n' | while read -r name; do
  touch "$STUB_STATE/tmp/$name" && chmod +x "$STUB_STATE/tmp/$name"
done

export HTTPS_PROXY="http://127.0.0.1:$proxy_port" SSL_CERT_FILE="$STUB_STATE/ca.pem" \
  PATH="$stubs/bin:$PATH" TMPDIR="$STUB_STATE/tmp" WINGET_STATE="$STUB_STATE/winget.txt"
"$@"
