#!/usr/bin/env bash
# Installs and starts the stand-ins the service and its tests use: PostgreSQL (Debian's package)
# holding the stand-in source database (stubs/source-db.sql, loaded afresh each time), and the
# Gundi stand-in (stubs/gundi_stub.py). Source it: it exports the settings that point at them.
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"

export SOURCE_DB_HOST="${SOURCE_DB_HOST:-127.0.0.1}"
export SOURCE_DB_NAME="${SOURCE_DB_NAME:-radio_source}"
export SOURCE_DB_USER="${SOURCE_DB_USER:-radio}"
export SOURCE_DB_PASSWORD="${SOURCE_DB_PASSWORD:-radio-pass}"
export GUNDI_PORT="${GUNDI_PORT:-5199}"
export GUNDI_URL="http://127.0.0.1:${GUNDI_PORT}"
export GUNDI_KEYS="${GUNDI_KEYS:-key-alpha,key-bravo,key-charlie}"

if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
PG_VERSION="$(ls /usr/lib/postgresql | sort -V | tail -1)"
pg_lsclusters -h | grep -q "^$PG_VERSION main " || pg_createcluster "$PG_VERSION" main >/dev/null
if ! pg_lsclusters -h | grep -q "^$PG_VERSION main .* online"; then
    # A socket lock left by a server that no longer runs (a machine restored mid-run) stops the
    # start once its PID is taken by another process: drop it when that process is no server.
    for lock in /var/run/postgresql/.s.PGSQL.*.lock; do
        [ -f "$lock" ] || continue
        [ "$(ps -o comm= -p "$(head -1 "$lock")" || true)" = postgres ] || rm -f "$lock" "${lock%.lock}"
    done
    pg_ctlcluster "$PG_VERSION" main start
fi

as_postgres() { runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 "$@"; }
for _ in $(seq 30); do as_postgres -c 'SELECT 1' >/dev/null 2>&1 && break; sleep 1; done
as_postgres -v user="$SOURCE_DB_USER" -v pass="$SOURCE_DB_PASSWORD" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN', :'user')
WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'user') \gexec
ALTER ROLE :"user" PASSWORD :'pass';
SQL
runuser -u postgres -- dropdb --if-exists --force "$SOURCE_DB_NAME"
runuser -u postgres -- createdb -O "$SOURCE_DB_USER" "$SOURCE_DB_NAME"
PGPASSWORD="$SOURCE_DB_PASSWORD" psql -q -v ON_ERROR_STOP=1 -h "$SOURCE_DB_HOST" -U "$SOURCE_DB_USER" \
    -d "$SOURCE_DB_NAME" -f "$ROOT/stubs/source-db.sql"

mkdir -p "$ROOT/.stand-ins"
if [ -f "$ROOT/.stand-ins/gundi.pid" ]; then kill "$(cat "$ROOT/.stand-ins/gundi.pid")" 2>/dev/null || true; sleep 0.5; fi
nohup python3 "$ROOT/stubs/gundi_stub.py" --port "$GUNDI_PORT" --keys "$GUNDI_KEYS" \
    >"$ROOT/.stand-ins/gundi.log" 2>&1 &
echo $! >"$ROOT/.stand-ins/gundi.pid"
for _ in $(seq 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$GUNDI_PORT") 2>/dev/null && break
    sleep 0.2
done
echo "Stand-ins ready: PostgreSQL $SOURCE_DB_USER@$SOURCE_DB_HOST/$SOURCE_DB_NAME, Gundi at $GUNDI_URL (keys $GUNDI_KEYS)"
