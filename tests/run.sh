#!/bin/bash
# Builds and runs every test, after the README's install line: a default PDF printer for the print
# test, the LD_PRELOAD library for the scanner tests on a pseudo-terminal, then dotnet test.
set -euo pipefail
cd "$(dirname "$0")"
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r | grep -q "is running"; do sleep 1; done
if ! lpstat -d | grep -q "^system default destination"; then
    lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
    lpadmin -d PDF
fi
mkdir -p obj
gcc -shared -fPIC -o obj/ptyfix.so ptyfix.c -ldl
LD_PRELOAD="$PWD/obj/ptyfix.so" dotnet test
