#!/usr/bin/env bash
# Creates (once) and starts the local PostgreSQL cluster on 127.0.0.1, creates the databases and
# loads their scripts from db/ (NAME.sql, then NAME-*.sql). With --reset the databases are made anew.
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${PGPORT:-5433}
data=${LANRIZA_PGDATA:-/tmp/lanriza-pg}
bin=/usr/lib/postgresql/15/bin
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if [ ! -f "$data/PG_VERSION" ]; then
  mkdir -p "$data"; [ "$(id -u)" = 0 ] && chown postgres "$data"
  as_pg "$bin/initdb" -D "$data" -U postgres --auth=trust -E UTF8 --locale=C.UTF-8 >/dev/null
fi
if ! as_pg "$bin/pg_ctl" -D "$data" status >/dev/null 2>&1; then
  as_pg "$bin/pg_ctl" -D "$data" -o "-p $port -k /tmp -c listen_addresses=127.0.0.1 -c jit=off" -l "$data/log" -w start >/dev/null
fi
psql="psql -h 127.0.0.1 -p $port -U postgres -v ON_ERROR_STOP=1 -q"
for db in ris ems ras; do
  [ "${1:-}" = --reset ] && $psql -d postgres -c "drop database if exists $db"
  if [ -z "$($psql -d postgres -tAc "select 1 from pg_database where datname = '$db'")" ]; then
    $psql -d postgres -c "create database $db"
    for f in "$here/$db.sql" "$here/$db"-*.sql; do [ -f "$f" ] && $psql -d "$db" -f "$f"; done
  fi
done
true
