#!/usr/bin/env bash
# Builds everything: the .NET projects (net48, run under Mono) and the native stand-ins.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TelviZo.slnx -nologo -v q
bash stubs/native/build.sh
