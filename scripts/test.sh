#!/usr/bin/env bash
# Builds and runs every test, after installing and starting the stand-ins they use.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/stand-ins.sh
dotnet test tests/service.Tests/service.Tests.csproj
