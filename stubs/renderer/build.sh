#!/bin/sh
# Builds mono-webkit.dll, the browser-engine stand-in, into OUTDIR with Mono's mcs.
set -e
out="${1:?usage: build.sh OUTDIR}"
mkdir -p "$out"
mcs -nologo -target:library -sdk:4.5 -out:"$out/mono-webkit.dll" \
    -r:System.Windows.Forms.dll -r:Mono.WebBrowser.dll \
    "$(dirname "$0")/WebBrowser.cs"
