#!/usr/bin/env bash
# Readies the stand-ins in stubs/ and runs the command it is given: builds the shell link stand-in
# (libole32.so), makes and trusts a certificate for downloads.example once, maps that host to this
# machine, starts nginx as the download server and, where there is no display, Xvfb.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
mkdir -p /tmp/ixlavel-stubs /tmp/ixlavel-downloads/api/app/windows
gcc -shared -fPIC -O2 -o /tmp/ixlavel-stubs/libole32.so "$stubs/shelllink.c"
ca=/usr/local/share/ca-certificates/ixlavel-downloads.example.crt
if [ ! -f "$ca" ] || [ ! -f /tmp/ixlavel-stubs/downloads.example.key ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=downloads.example \
    -addext subjectAltName=DNS:downloads.example -addext basicConstraints=critical,CA:TRUE \
    -keyout /tmp/ixlavel-stubs/downloads.example.key -out /tmp/ixlavel-stubs/downloads.example.crt 2>/dev/null
  cp /tmp/ixlavel-stubs/downloads.example.crt "$ca"
  update-ca-certificates >/dev/null
fi
grep -q ' downloads.example$' /etc/hosts || echo '127.0.0.1 downloads.example' >> /etc/hosts
[ -f /tmp/ixlavel-stubs/nginx.pid ] && kill "$(cat /tmp/ixlavel-stubs/nginx.pid)" 2>/dev/null && sleep 1
nginx -e /tmp/ixlavel-stubs/error.log -c "$stubs/nginx.conf"
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 &
  export DISPLAY=:99
  sleep 1
fi
export LD_LIBRARY_PATH="/tmp/ixlavel-stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
"$@"
