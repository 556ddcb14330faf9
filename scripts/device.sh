#!/usr/bin/env bash
# The BMS board stand-in on a pseudo-terminal pair (socat), plus the native stand-ins' build.
#   scripts/device.sh native             build stubs/native into build/native (prints that folder)
#   scripts/device.sh start [RS232] [--addr N] [-v]
#                                        pty pair + BmsDevice.exe on its device end
#   scripts/device.sh pair               pty pair only (serve build/run/bms-device yourself, e.g. BmsBoard.Serve)
#   scripts/device.sh stop               stop what start/pair started
# BMS_PORT: the program's end (default /dev/ttyUSB0, a name Mono's SerialPort.GetPortNames lists).
# BMS_RUN: pid files, logs and the device end link (default build/run).
set -euo pipefail
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
PORT=${BMS_PORT:-/dev/ttyUSB0}
RUN=${BMS_RUN:-$ROOT/build/run}
NATIVE=$ROOT/build/native
DEVICE_EXE=$ROOT/stubs/BmsDevice/bin/Debug/net48/BmsDevice.exe

native() {
    mkdir -p "$NATIVE"
    for src in ptymodem:libptymodem.so user32:libuser32.so; do
        c=$ROOT/stubs/native/${src%%:*}.c so=$NATIVE/${src##*:}
        [ "$so" -nt "$c" ] || gcc -shared -fPIC -O2 -o "$so" "$c" -ldl
    done
    echo "$NATIVE"
}

stop() {
    for name in device socat; do
        if [ -f "$RUN/$name.pid" ]; then
            kill "$(cat "$RUN/$name.pid")" 2>/dev/null || true
            rm -f "$RUN/$name.pid"
        fi
    done
}

pair() {
    stop
    mkdir -p "$RUN"
    rm -f "$RUN/bms-device"
    socat pty,raw,echo=0,link="$PORT" pty,raw,echo=0,link="$RUN/bms-device" 2>"$RUN/socat.log" &
    echo $! >"$RUN/socat.pid"
    for _ in $(seq 50); do
        [ -e "$PORT" ] && [ -e "$RUN/bms-device" ] && return 0
        sleep 0.1
    done
    echo "device.sh: socat made no pty pair (see $RUN/socat.log)" >&2
    return 1
}

start() {
    if [ ! -f "$DEVICE_EXE" ]; then
        log=$(dotnet build "$ROOT/stubs/BmsDevice/BmsDevice.csproj" -nologo -v q 2>&1) || { echo "$log" >&2; return 1; }
    fi
    pair
    mono "$DEVICE_EXE" "$RUN/bms-device" "$@" 2>"$RUN/device.log" &
    echo $! >"$RUN/device.pid"
    echo "device.sh: board on $PORT (log $RUN/device.log)" >&2
}

cmd=${1:-}
shift || true
case "$cmd" in
    native | start | pair | stop) "$cmd" "$@" ;;
    *) sed -n '2,10p' "$0" >&2; exit 2 ;;
esac
