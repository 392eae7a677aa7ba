#!/usr/bin/env bash
# Builds the native stand-ins (see each .c file's header) into this folder; the start command and
# the tests put it on LD_LIBRARY_PATH.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o libptymodem.so ptymodem.c -ldl
gcc -shared -fPIC -O2 -o libportwait.so portwait.c -ldl
gcc -shared -fPIC -O2 -o libkernel32.so win32pump.c -lpthread
gcc -shared -fPIC -O2 -o libuser32.so win32pump.c -lpthread
gcc -shared -fPIC -O2 -o libTechnoCaller.so technocaller.c
gcc -shared -fPIC -O2 -o libPOS_CIDR.so poscidr.c -lpthread
gcc -shared -fPIC -O2 -o libwinspool.drv.so winspool.c -lcups
