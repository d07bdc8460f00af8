#!/usr/bin/env bash
# Builds everything, starts the console with its stand-in server (start.sh), runs the tests under
# Mono against it, and stops it again.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Web.Tests -nologo -v q
rm -f run/server.log
./start.sh > run.log 2>&1 &
started=$!
trap 'kill -TERM $started 2>/dev/null; wait $started 2>/dev/null || true' EXIT
for _ in $(seq 1 180); do
    grep -q "^Connected" run/server.log 2>/dev/null && break
    kill -0 $started 2>/dev/null || { cat run.log; exit 1; }
    sleep 1
done
STAND_IN=$PWD/stubs/Server/bin/Debug/net48 STAND_IN_LOG=$PWD/run/server.log dotnet test tests/Web.Tests --no-build
