#!/usr/bin/env bash
# Builds every part and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build FensaZo.slnx -nologo -v q
# the sign-in tests reach the sign-in service at the hosts the code names: the stand-in server
# on 443 (hosts entries, trusted CA), started unless it is running
bash stubs/Server/start.sh
dotnet test tests/FensaZo.Tests.csproj -nologo --no-build
