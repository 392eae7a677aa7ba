#!/usr/bin/env bash
# STAND-IN for the Windows print spooler's printer: starts cupsd (apt does not) and creates the CUPS
# queue TelviZo_Receipt on socket://127.0.0.1:9100 with the plain PPD beside this script. The
# network printer itself is a listener on 127.0.0.1:9100 (socat), started by `setup.sh listen`.
set -euo pipefail
cd "$(dirname "$0")"
if [ "${1:-}" = listen ]; then
  exec socat -u TCP-LISTEN:9100,bind=127.0.0.1,reuseaddr,fork OPEN:/dev/null
fi
mkdir -p /run/cups
running() { lpstat -r 2>/dev/null | grep -q "is running"; }
if ! running; then
  (cupsd -f >/dev/null 2>&1 &)
  for _ in $(seq 50); do running && break; sleep 0.1; done
fi
lpadmin -p TelviZo_Receipt -E -v socket://127.0.0.1:9100 -P receipt.ppd
