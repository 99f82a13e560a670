#!/usr/bin/env bash
# Builds AlvoFen and runs its tests with dotnet test under Mono. Needs root, gcc and python3.
# The tests list serial ports: they run in a private mount namespace where each /dev/ttyS* is
# /dev/null (/dev/ttyS0 is the machine's console), with the modem-line stand-in preloaded.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -o bin/modemlines.so ../stubs/modemlines.c -ldl
dotnet build
unshare -m bash -c '
set -e
for p in /dev/ttyS*; do
    if [ -e "$p" ]; then mount --bind /dev/null "$p"; fi
done
LD_PRELOAD="$PWD/bin/modemlines.so" dotnet test --no-build'
