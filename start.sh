#!/usr/bin/env bash
# Starts the helper under Wine, the stand-in for Windows here, publishing it first when needed. It
# reads one request line from standard input and writes one response line.
set -euo pipefail
out="$(cd "$(dirname "$0")" && pwd)/src/bin/publish"
if [ ! -f "$out/FocusPomodoro.Helper.exe" ]; then
  dotnet publish "$out/../.." -c Release -r win-x64 --self-contained -o "$out" </dev/null >&2
fi
# Under Wine the runtime's write-xor-execute mapping crashes when dynamic methods are freed.
export WINEDEBUG=-all WINEPREFIX="${WINEPREFIX:-$out/wineprefix}" DOTNET_EnableWriteXorExecute=0
exec wine "$out/FocusPomodoro.Helper.exe"
