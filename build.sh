#!/bin/sh
# Builds the program and, beside it in src/bin/Debug/net48, the stand-ins it runs with here.
set -e
cd "$(dirname "$0")"
dotnet build src/WindowsInstaller.csproj
out=src/bin/Debug/net48
for standin in renderer msi windows; do
    sh stubs/$standin/build.sh $out
done
