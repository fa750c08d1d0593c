#!/usr/bin/env bash
# Builds the solution and runs every test against a throwaway PostgreSQL 15 cluster on 127.0.0.1.
# The cluster lives in a temp folder and is stopped by its pid when the tests end, pass or fail.
set -euo pipefail
cd "$(dirname "$0")"

BIN="$(pg_config --bindir)"
WORK="$(mktemp -d)"
PORT="$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"
AS=()
if [ "$(id -u)" = 0 ]; then AS=(runuser -u postgres --); chown postgres "$WORK"; fi

PG_PID=""
stop() {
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

export POS_TEST_DB="Host=127.0.0.1;Port=$PORT;Username=postgres;Database=postgres"
export PATH="$BIN:$PATH"
dotnet test Pos.sln "$@"
