#!/usr/bin/env bash
# Starts the test server (installing it when missing), builds everything and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/test-server.sh
dotnet build Devart.sln -nologo -v q
dotnet test Devart.sln --no-build -nologo -v q --logger "console;verbosity=normal"
