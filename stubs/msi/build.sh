#!/bin/sh
# Builds the msi.dll stand-in: stubs/msi/build.sh OUTDIR  ->  OUTDIR/libmsi.so
set -e
[ -n "$1" ] || { echo "usage: $0 OUTDIR" >&2; exit 2; }
mkdir -p "$1"
gcc -shared -fPIC -O2 -Wall -Wno-format-truncation -o "$1/libmsi.so" "$(dirname "$0")/msi.c"
