#!/usr/bin/env bash
# Starts the DMX512 device stand-in: builds the serial shim (stubs/serial), makes a socat pty pair in DIR
# and runs Dmx512Device.exe (built with the solution) on its device end, logging to DIR/device.log.
# Prints the PC end's path (DIR/com), the name to give Comport.Setcom. Stop: kill $(cat DIR/*.pid)
set -euo pipefail
dir=${1:-/tmp/dmx512}
stubs=$(cd "$(dirname "$0")/.." && pwd)
gcc -shared -fPIC -o "$stubs/serial/ttyshim.so" "$stubs/serial/ttyshim.c" -ldl
mkdir -p "$dir"
socat pty,raw,echo=0,link="$dir/com" pty,raw,echo=0,link="$dir/dev" >/dev/null 2>&1 &
echo $! > "$dir/socat.pid"
for i in $(seq 50); do [ -e "$dir/dev" ] && break; sleep 0.1; done
mono "$stubs/dmx512/bin/Debug/net48/Dmx512Device.exe" "$dir/dev" > "$dir/device.log" 2>&1 &
echo $! > "$dir/device.pid"
echo "$dir/com"
