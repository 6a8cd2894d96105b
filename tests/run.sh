#!/usr/bin/env bash
# The one test command: builds the solution, starts the DMX512 device stand-in (with the serial shim) and a
# pty pair where nothing answers, puts the msiexec stand-in at /msiexec.exe, runs every test under Mono, then stops them.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build DMX512.sln
dir=$(mktemp -d)
trap 'kill $(cat "$dir"/*.pid) 2>/dev/null || true; rm -rf "$dir"' EXIT
export DMX512_PORT=$(bash stubs/dmx512/start.sh "$dir") DMX512_LOG=$dir/device.log DMX512_SILENT_PORT=$dir/silent
socat pty,raw,echo=0,link="$dir/silent" pty,raw,echo=0,link="$dir/silent-dev" >/dev/null 2>&1 &
echo $! > "$dir/silent.pid"
cp stubs/msiexec/bin/Debug/net48/msiexec.exe /msiexec.exe #EvlaBex 在 Mono 下启动 \msiexec.exe
LD_PRELOAD=$PWD/stubs/serial/ttyshim.so dotnet test DMX512.sln --no-build
