#!/usr/bin/env bash
# Starts the program: builds it when needed, then runs it under Mono (under Xvfb when there is no
# display). Arguments go to the program (the first one is the company id, "default" when none).
set -euo pipefail
cd "$(dirname "$0")"
exe=FatturaPA.App/bin/Debug/net48/FatturaPEC.exe
[ -f "$exe" ] || dotnet build FatturaPA.App/FatturaPA.App.csproj -nologo -v:q
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe" "$@"; else exec xvfb-run -a -s "-screen 0 1400x900x24" mono "$exe" "$@"; fi
