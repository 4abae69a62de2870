#!/usr/bin/env bash
# Stand-in for the CAW server: makes this machine (Debian, as root) trust the stand-in's
# self-signed certificate for localhost and 127.0.0.1. Safe to run again.
set -euo pipefail
crt="$(cd "$(dirname "$0")" && pwd)/cawserver.crt"
dest=/usr/local/share/ca-certificates/cawserver-standin.crt
if ! cmp -s "$crt" "$dest" || [ ! -e /etc/ssl/certs/cawserver-standin.pem ]; then
    if ! command -v update-ca-certificates >/dev/null; then
        apt-get update -qq && apt-get install -y -qq ca-certificates >/dev/null
    fi
    mkdir -p "$(dirname "$dest")"
    cp "$crt" "$dest"
    update-ca-certificates >/dev/null
fi
