#!/usr/bin/env bash
# Starts what the API needs, in order: MariaDB (installed with apt-get when missing), then the
# SQL Server stand-in (stubs/SqlServerStandIn). Sourced by start.sh and test.sh; what it starts is
# stopped when the calling script exits.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
DATA="$ROOT/.data"
MARIADB_PORT=3307
SOCK="$DATA/mariadb.sock"
PIDS=()

stop_services() {
  for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null; done
  wait 2>/dev/null
}

wait_port() { # port seconds
  for _ in $(seq "$2"); do
    (echo >"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 1
  done
  echo "nothing answers on port $1" >&2; return 1
}

start_mariadb() {
  if ! command -v mariadbd >/dev/null; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server
  fi
  mkdir -p "$DATA"
  if [ ! -d "$DATA/mysql" ]; then
    mariadb-install-db --user=root --datadir="$DATA/mysql" --auth-root-authentication-method=socket >"$DATA/install-db.log" 2>&1
  fi
  mariadbd --user=root --datadir="$DATA/mysql" --socket="$SOCK" --pid-file="$DATA/mariadb.pid" \
    --bind-address=127.0.0.1 --port=$MARIADB_PORT --lower-case-table-names=1 \
    --log-error="$DATA/mariadb.err" &
  PIDS+=($!)
  wait_port $MARIADB_PORT 60 || return 1
  mariadb --socket="$SOCK" -u root -e "CREATE USER IF NOT EXISTS 'standin'@'127.0.0.1' IDENTIFIED BY 'standin';
    GRANT ALL PRIVILEGES ON *.* TO 'standin'@'127.0.0.1' WITH GRANT OPTION;"
}

start_standin() {
  dotnet build "$ROOT/stubs/SqlServerStandIn" -c Release -o "$DATA/standin" -v q --nologo >"$DATA/standin-build.log" 2>&1 \
    || { cat "$DATA/standin-build.log"; return 1; }
  MARIADB_CONNECTION="Server=127.0.0.1;Port=$MARIADB_PORT;User ID=standin;Password=standin" \
    dotnet "$DATA/standin/SqlServerStandIn.dll" >"$DATA/standin.log" 2>&1 &
  PIDS+=($!)
  wait_port 1433 60
}

start_services() {
  trap stop_services EXIT
  trap 'exit 130' INT TERM
  start_mariadb && start_standin
}
