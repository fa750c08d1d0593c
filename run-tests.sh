#!/usr/bin/env bash
# Builds the solution and runs every test against a throwaway PostgreSQL 15 cluster and the cloud
# stand-in (stubs/CloudStub), both on 127.0.0.1. The cluster lives in a temp folder; both are
# stopped by their pids when the tests end, pass or fail.
set -euo pipefail
cd "$(dirname "$0")"

BIN="$(pg_config --bindir)"
WORK="$(mktemp -d)"
chmod 755 "$WORK"
AS=()
if [ "$(id -u)" = 0 ]; then AS=(runuser -u postgres --); chown postgres "$WORK"; fi

free_port() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
PORT="$(free_port)"
CLOUD_PORT="$(free_port)"

PG_PID=""
CLOUD_PID=""
stop() {
  if [ -n "$CLOUD_PID" ]; then kill "$CLOUD_PID" 2>/dev/null || true; wait "$CLOUD_PID" 2>/dev/null || true; fi
  if [ -n "$PG_PID" ]; then
    kill -INT "$PG_PID" 2>/dev/null || true
    for _ in $(seq 50); do kill -0 "$PG_PID" 2>/dev/null || break; sleep 0.2; done
  fi
  rm -rf "$WORK"
}
trap stop EXIT

"${AS[@]}" "$BIN/initdb" -D "$WORK/data" -U postgres -A trust >/dev/null
"${AS[@]}" "$BIN/pg_ctl" -D "$WORK/data" -l "$WORK/pg.log" -w \
  -o "-p $PORT -k $WORK -c listen_addresses=127.0.0.1" start >/dev/null
PG_PID="$(head -n 1 "$WORK/data/postmaster.pid")"

dotnet build stubs/CloudStub -v q -nologo >/dev/null
dotnet stubs/CloudStub/bin/Debug/net10.0/CloudStub.dll --urls "http://127.0.0.1:$CLOUD_PORT" >"$WORK/cloud.log" 2>&1 &
CLOUD_PID=$!
for _ in $(seq 100); do grep -q "Now listening" "$WORK/cloud.log" && break; sleep 0.2; done

export POS_TEST_DB="Host=127.0.0.1;Port=$PORT;Username=postgres;Database=postgres"
export POS_CLOUD_URL="http://127.0.0.1:$CLOUD_PORT"
# The stand-in writes the codes it would e-mail here; the onboarding tests read them.
export POS_CLOUD_LOG="$WORK/cloud.log"
export PATH="$BIN:$PATH"
dotnet test Pos.sln "$@"
