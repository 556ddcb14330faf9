#!/usr/bin/env bash
# Starts the program with the stand-ins of stubs/: builds what is missing or stale, puts the BMS
# board stand-in on a pseudo-terminal pair (/dev/ttyUSB0), runs DorlaLio.exe under SerialEventHost
# on the current DISPLAY, and stops the board when the program ends.
# Usage: scripts/start.sh [RS232]   (BMS_DEVICE_ARGS, e.g. "-v" or "--addr 2", go to the board)
set -euo pipefail
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
MODE=${1:-}
[ -z "$MODE" ] || [ "$MODE" = RS232 ] || { echo "usage: $0 [RS232]" >&2; exit 2; }
[ -n "${DISPLAY:-}" ] || { echo "start.sh: no DISPLAY (e.g. Xvfb :99 & export DISPLAY=:99)" >&2; exit 2; }

OUT=$ROOT/DorlaLio/bin/Debug/net48
HOST=$ROOT/stubs/SerialEventHost/bin/Debug/net48/SerialEventHost.exe

# build PROJECT OUTPUT SOURCE_DIRS...: dotnet build when OUTPUT is missing or older than a source.
build() {
    local proj=$1 out=$2
    shift 2
    if [ ! -f "$out" ] || [ -n "$(find "$@" -type f -newer "$out" -not -path '*/obj/*' -not -path '*/bin/*' 2>/dev/null | head -1)" ]; then
        local log
        log=$(dotnet build "$proj" -nologo -v q 2>&1) || { echo "$log" >&2; return 1; }
    fi
}
build "$ROOT/DorlaLio/DorlaLio.csproj" "$OUT/DorlaLio.exe" "$ROOT/SHDaL" "$ROOT/TelsaTec" "$ROOT/DorlaLio" "$ROOT/stubs/DevComponents"
build "$ROOT/stubs/BmsDevice/BmsDevice.csproj" "$ROOT/stubs/BmsDevice/bin/Debug/net48/BmsDevice.exe" "$ROOT/stubs/BmsDevice"
build "$ROOT/stubs/SerialEventHost/SerialEventHost.csproj" "$HOST" "$ROOT/stubs/SerialEventHost"
NATIVE=$("$ROOT/scripts/device.sh" native)

trap '"$ROOT/scripts/device.sh" stop' EXIT
trap 'exit 130' INT TERM
"$ROOT/scripts/device.sh" start $MODE ${BMS_DEVICE_ARGS:-}

cd "$OUT"
# Mono's file dialog opens in the desktop folder and refuses to save while that folder is missing.
[ -d "${XDG_DESKTOP_DIR:-$HOME/Desktop}" ] || export XDG_DESKTOP_DIR=$HOME
MONO_IOMAP=all LD_PRELOAD="$NATIVE/libptymodem.so" LD_LIBRARY_PATH="$NATIVE${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
    mono "$HOST" DorlaLio.exe $MODE
