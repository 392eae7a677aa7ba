#!/usr/bin/env bash
# Builds everything, then runs the xunit tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
./build.sh
# The netsh / ipconfig stand-ins on PATH, as the start command puts them, with a state file of their own.
export PATH="$PWD/stubs/tools:$PATH" TELVIZO_TOOLS_STATE="$(mktemp)"
# The native stand-ins (caller-ID devices, Win32 pump, spooler).
export LD_LIBRARY_PATH="$PWD/stubs/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# The AP reply listener shares its port number with the card reader stand-in on this machine.
export LD_PRELOAD="$PWD/stubs/native/libportwait.so"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
mono "$runner" tests/TelviZo.Tests/bin/Debug/TelviZo.Tests.dll -noshadow "$@" | tee /tmp/telvizo-tests.out
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/telvizo-tests.out | tail -1)
read -r total errors failed skipped <<<"$(echo "$summary" | tr -dc '0-9 ' )"
[ -n "$summary" ] && echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
exit "$rc"
