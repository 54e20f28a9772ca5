#!/usr/bin/env bash
# Builds the /proc-backed stand-in of kernel32/iphlpapi/user32 into out/ (one library, three names).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -Wall -o out/winapi.so winapi.c
for n in kernel32 iphlpapi user32; do cp -f out/winapi.so "out/$n.dll.so"; done
