#!/usr/bin/env bash
# Builds everything and runs the tests under Xvfb with the stand-ins of stubs/.
# Closes with the line "N passed, N failed"; exits non-zero when a test fails.
set -euo pipefail
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
cd "$ROOT"
dotnet build tests/DorlaLio.Tests/DorlaLio.Tests.csproj -nologo -v q
NATIVE=$(scripts/device.sh native)
PACKAGES=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
RUNNER=$PACKAGES/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
LOG=$ROOT/build/test.log
mkdir -p "$ROOT/build"
cd tests/DorlaLio.Tests/bin/Debug/net48
set +e
# Mono's file dialog opens in the desktop folder and refuses to go on when that folder is missing.
# A dialog left open keeps the runner from unloading the tests, so the run is cut off after 15 minutes.
MONO_IOMAP=all XDG_DESKTOP_DIR="$ROOT/build" xvfb-run -a env LD_PRELOAD="$NATIVE/libptymodem.so" LD_LIBRARY_PATH="$NATIVE" \
    timeout 900 mono "$RUNNER" DorlaLio.Tests.dll -noshadow -parallel none 2>&1 | tee "$LOG"
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -E "Total: [0-9]+" "$LOG" | tail -1 || true)
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
if [ -z "$summary" ]; then total=0 errors=1 failed=0 skipped=0; fi
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
[ "$rc" -eq 0 ] && [ "$total" -gt 0 ]
