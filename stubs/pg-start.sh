#!/usr/bin/env bash
# Starts a local PostgreSQL server (Debian's package) for the SQL Server stand-in; installs it when missing.
# Listens on 127.0.0.1:${BACKEND_PG_PORT:-55432}, trust auth, data in ${PGDATA_DIR:-/tmp/backend-pgdata}.
set -e
PGPORT=${BACKEND_PG_PORT:-55432}
PGDATA_DIR=${PGDATA_DIR:-/tmp/backend-pgdata}
BIN=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1)
if [ -z "$BIN" ] || [ ! -x "$BIN/initdb" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql postgresql-contrib >/dev/null
  BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi
if pg_isready -h 127.0.0.1 -p "$PGPORT" -q 2>/dev/null; then exit 0; fi
if [ ! -f "$PGDATA_DIR/PG_VERSION" ]; then
  mkdir -p "$PGDATA_DIR" && chown postgres "$PGDATA_DIR"
  su postgres -c "$BIN/initdb -D $PGDATA_DIR -U postgres -A trust -E UTF8" >/dev/null
fi
su postgres -c "$BIN/pg_ctl -D $PGDATA_DIR -o '-p $PGPORT -k /tmp -c listen_addresses=127.0.0.1 -c fsync=off' -l $PGDATA_DIR/server.log -w start" >/dev/null
