#!/bin/sh
# Starts the installer under Mono with the stand-ins of stubs/ (README): the vendor's service as its
# HTTP proxy, the registry, the browser engine, and the Windows Installer and shutdown libraries.
# SERVICE_ARGS: the service's steps and files (stubs/service/service.py). RUN_DIR: where the run keeps
# its registry copy, installed products and what the service and the shutdown stand-in record.
set -f
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
here=$(cd "$(dirname "$0")" && pwd)
out=$here/src/bin/Debug/net48
run=${RUN_DIR:-$(mktemp -d)}
mkdir -p "$run"
[ -d "$run/registry" ] || cp -r "$here/stubs/registry" "$run/registry"
rm -f "$run/port"
python3 "$here/stubs/service/service.py" --port-file "$run/port" --record "$run/requests.log" $SERVICE_ARGS &
service=$!
while [ ! -s "$run/port" ]; do sleep 0.1; done
export http_proxy=http://127.0.0.1:$(cat "$run/port")
export MONO_REGISTRY_PATH="$run/registry" MONO_BROWSER_ENGINE=webkit MONO_PATH="$out" MONO_IOMAP=all
export MSI_STANDIN_DIR="$run/products" WINDOWS_STANDIN_LOG="$run/windows.log"
mono "$out/WindowsInstaller.exe" "$@"
status=$?
kill $service
exit $status
