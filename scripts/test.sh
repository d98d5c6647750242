#!/usr/bin/env bash
# Starts the test server (installing it when missing), builds everything and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/test-server.sh
dotnet build Devart.sln -nologo -v q
log=$(mktemp)
status=0
dotnet test Devart.sln --no-build -nologo -v q --logger "console;verbosity=normal" 2>&1 | tee "$log" || status=$?
awk '/^ +Passed: +[0-9]+/ {p += $2} /^ +Failed: +[0-9]+/ {f += $2} END {printf "%d passed, %d failed\n", p, f}' "$log"
rm -f "$log"
exit $status
