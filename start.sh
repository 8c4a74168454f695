#!/usr/bin/env bash
# Starts the app on the stand-in Android device: the stand-in server first (if it is not running),
# then stubs/Device, which launches MainActivity and reads device commands from standard input,
# one a line (screen, tap, longpress, type, enter, scan, sign, camera, answer, back, sleep, resume, wait, quit).
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/Server/start.sh >&2
dotnet build stubs/Device/Device.csproj -nologo -v q >&2
exec dotnet stubs/Device/bin/Debug/net10.0/Device.dll "$@"
