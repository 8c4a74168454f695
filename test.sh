#!/usr/bin/env bash
# Builds every part and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build FensaZo.slnx -nologo -v q
dotnet test tests/FensaZo.Tests.csproj -nologo --no-build
