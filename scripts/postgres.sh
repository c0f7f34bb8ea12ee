#!/usr/bin/env bash
# Starts or stops the throwaway PostgreSQL 15 that the example and the tests use:
# user postgres, 127.0.0.1:${SCANS_PG_PORT:-54329}, data folder ${SCANS_PG_DATA:-/tmp/scans-pg} (made anew on start).
# Usage: scripts/postgres.sh start|stop
set -euo pipefail
bin=/usr/lib/postgresql/15/bin
port=${SCANS_PG_PORT:-54329}
data=${SCANS_PG_DATA:-/tmp/scans-pg}

as_postgres() {
  if [ "$(id -un)" = postgres ]; then "$@"; else su postgres -s /bin/sh -c "$(printf '%q ' "$@")"; fi
}

case "${1:-start}" in
  start)
    if [ ! -x "$bin/postgres" ]; then
      apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql-15
    fi
    if as_postgres "$bin/pg_ctl" -D "$data" status >/dev/null 2>&1; then
      exit 0
    fi
    rm -rf "$data" && mkdir -p "$data" && chown postgres "$data"
    as_postgres "$bin/initdb" -D "$data" -U postgres -A trust >/dev/null
    as_postgres "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w \
      -o "-p $port -k /tmp -c listen_addresses=127.0.0.1" start
    ;;
  stop)
    as_postgres "$bin/pg_ctl" -D "$data" -m fast -w stop
    ;;
  *)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
