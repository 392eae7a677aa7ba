#!/usr/bin/env bash
# Builds the native stand-ins (see each .c file's header) next to the executables that load them.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o libptymodem.so ptymodem.c -ldl
