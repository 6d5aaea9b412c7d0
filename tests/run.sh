#!/usr/bin/env bash
# Builds the tests self-contained for win-x64 and runs them under Wine, the stand-in for Windows
# here, installing Wine when it is missing.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v wine >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y wine64
fi
out="$PWD/tests/FocusPomodoro.Helper.Tests/bin/publish"
dotnet publish tests/FocusPomodoro.Helper.Tests -c Release -r win-x64 --self-contained -o "$out" </dev/null
# Under Wine the runtime's write-xor-execute mapping crashes when dynamic methods are freed.
export WINEDEBUG=-all WINEPREFIX="$out/wineprefix" DOTNET_EnableWriteXorExecute=0
timeout 1200 wine "$out/FocusPomodoro.Helper.Tests.exe" </dev/null
