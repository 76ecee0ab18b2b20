#!/usr/bin/env bash
# Stand-in for the ship's Oracle database: starts a PostgreSQL 15 cluster with orafce on loopback and
# loads the ship schema (schema.sql, functions.sql, seed.sql) once. Idempotent; runs as root or as a
# normal user (as root the cluster belongs to the "postgres" user).
# Usage: stubs/ShipDatabase/start.sh [--reload]   (env SHIPDB_DIR, SHIPDB_PORT)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dir="${SHIPDB_DIR:-/tmp/shipdb}"
port="${SHIPDB_PORT:-5433}"
bin=/usr/lib/postgresql/15/bin
if [ ! -x "$bin/pg_ctl" ] || [ ! -f /usr/share/postgresql/15/extension/orafce.control ]; then
  echo "needs: apt-get install -y postgresql-15 postgresql-15-orafce" >&2; exit 1
fi
as() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
mkdir -p "$dir"; [ "$(id -u)" = 0 ] && chown postgres "$dir"
if [ ! -f "$dir/PG_VERSION" ]; then
  as "$bin/initdb" -D "$dir" -U postgres -A trust -E UTF8 --locale=C.UTF-8 >/dev/null
  printf "listen_addresses='127.0.0.1'\nport=$port\nunix_socket_directories='$dir'\ntimezone='UTC'\nfsync=off\n" >> "$dir/postgresql.conf"
fi
if ! as "$bin/pg_ctl" -D "$dir" status >/dev/null 2>&1; then
  as "$bin/pg_ctl" -D "$dir" -l "$dir/server.log" -w start >/dev/null
fi
psql() { as /usr/bin/psql -h "$dir" -p "$port" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
if [ "${1:-}" = "--reload" ]; then psql -c "DROP DATABASE IF EXISTS shipdb" -c "DROP ROLE IF EXISTS g4vessel"; fi
if [ -z "$(psql -tAc "SELECT 1 FROM pg_database WHERE datname='shipdb'")" ]; then
  psql -c "CREATE ROLE g4vessel LOGIN PASSWORD 'g4vessel'" -c "CREATE DATABASE shipdb OWNER g4vessel"
  psql -d shipdb -c "CREATE EXTENSION orafce" -c "ALTER ROLE g4vessel IN DATABASE shipdb SET search_path = g4vessel, public, oracle, pg_catalog"
  for f in schema functions seed; do
    # Read by this shell, so the postgres user needs no access to the checkout.
    as /usr/bin/psql -h "$dir" -p "$port" -U g4vessel -d shipdb -v ON_ERROR_STOP=1 -q < "$here/$f.sql"
  done
fi
echo "ship database on 127.0.0.1:$port, database shipdb, user g4vessel/g4vessel"
