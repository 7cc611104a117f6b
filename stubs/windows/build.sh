#!/bin/sh
# Builds the Windows shutdown stand-ins beside the program: OUTDIR/libuser32.so, OUTDIR/libadvapi32.so.
set -e
out=${1:?usage: build.sh OUTDIR}
here=$(dirname "$0")
gcc -shared -fPIC -O2 -o "$out/libuser32.so" "$here/user32.c"
gcc -shared -fPIC -O2 -o "$out/libadvapi32.so" "$here/advapi32.c"
