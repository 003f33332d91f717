#!/usr/bin/env bash
# Starts the service at http://127.0.0.1:5080 against the stand-ins (data folder ./data).
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/stand-ins.sh
dotnet run --project src/service.csproj -- --DataFolder "$PWD/data" "$@"
