#!/usr/bin/env bash
# Starts the local stand-ins that the worker service and its tests talk to, all on 127.0.0.1,
# since the real services are not reachable from this machine:
#   1. PostgreSQL on port 9042 (cluster "hubsync"), in place of the ScyllaDB server, with the
#      login role, the database (and a "_test" one for the tests) and stubs/schema.sql applied;
#   2. Azurite (blob service only) on port 10000, in place of Azure Blob Storage;
#   3. a plain HTTP server on port 8089 that answers 200 to the internet connectivity check.
# It installs what is missing, leaves the services running in the background and returns.
# Safe to run again: whatever already exists or already answers is left as it is.
# Run as root on Debian 12. Exits non-zero if a stand-in does not come up.
set -euo pipefail

SCYLLA_USER="${SCYLLA_USER:-hubsync}"
SCYLLA_PASSWORD="${SCYLLA_PASSWORD:-hubsync}"
SCYLLA_KEYSPACE="${SCYLLA_KEYSPACE:-hubsync}"
TEST_DB="${SCYLLA_TEST_KEYSPACE:-hubsync_test}"
PG_CLUSTER=hubsync
PG_PORT=9042
BLOB_PORT=10000
HTTP_PORT=8089

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
DATA="$HERE/.data"
mkdir -p "$DATA/azurite" "$DATA/www"

port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

wait_port() { # name port log
    for _ in $(seq 1 30); do
        port_open "$2" && { echo "$1 is up on 127.0.0.1:$2"; return 0; }
        sleep 1
    done
    echo "ERROR: $1 did not come up on 127.0.0.1:$2; see $3" >&2
    tail -n 20 "$3" >&2 2>/dev/null || true
    exit 1
}

# ---- 1. PostgreSQL in place of ScyllaDB ----
if ! compgen -G '/usr/lib/postgresql/*/bin/postgres' >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
PG_VER="$(ls -d /usr/lib/postgresql/*/bin/postgres | sed 's|^/usr/lib/postgresql/||; s|/bin/postgres$||' | sort -V | tail -n 1)"

if ! pg_lsclusters -h | awk -v v="$PG_VER" -v c="$PG_CLUSTER" '$1 == v && $2 == c {f = 1} END {exit !f}'; then
    pg_createcluster "$PG_VER" "$PG_CLUSTER" -p "$PG_PORT"
fi
echo "listen_addresses = '127.0.0.1'" >"/etc/postgresql/$PG_VER/$PG_CLUSTER/conf.d/standin.conf"
if ! pg_ctlcluster "$PG_VER" "$PG_CLUSTER" status >/dev/null 2>&1; then
    pg_ctlcluster "$PG_VER" "$PG_CLUSTER" start
fi
PG_LOG="/var/log/postgresql/postgresql-$PG_VER-$PG_CLUSTER.log"
for i in $(seq 1 30); do
    pg_isready -q -h 127.0.0.1 -p "$PG_PORT" && break
    if [ "$i" = 30 ]; then
        echo "ERROR: PostgreSQL did not come up on 127.0.0.1:$PG_PORT; see $PG_LOG" >&2
        tail -n 20 "$PG_LOG" >&2 2>/dev/null || true
        exit 1
    fi
    sleep 1
done
echo "PostgreSQL $PG_VER ($PG_CLUSTER) is up on 127.0.0.1:$PG_PORT"

# Role and databases, as the postgres superuser over the local socket.
(cd / && runuser -u postgres -- psql -X -q -p "$PG_PORT" -v ON_ERROR_STOP=1 \
    -v u="$SCYLLA_USER" -v p="$SCYLLA_PASSWORD" -v db="$SCYLLA_KEYSPACE" -v tdb="$TEST_DB") <<'SQL'
SELECT format('CREATE ROLE %I LOGIN', :'u')
 WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'u') \gexec
SELECT format('ALTER ROLE %I LOGIN PASSWORD %L', :'u', :'p') \gexec
SELECT format('CREATE DATABASE %I OWNER %I', d, :'u')
  FROM unnest(ARRAY[:'db', :'tdb']) AS d
 WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = d) \gexec
SQL

if [ -f "$HERE/schema.sql" ]; then
    for db in "$SCYLLA_KEYSPACE" "$TEST_DB"; do
        PGPASSWORD="$SCYLLA_PASSWORD" PGOPTIONS="-c client_min_messages=warning" psql -X -q -h 127.0.0.1 -p "$PG_PORT" -U "$SCYLLA_USER" -d "$db" \
            -v ON_ERROR_STOP=1 -f "$HERE/schema.sql"
        echo "Applied schema.sql to $db"
    done
else
    echo "No $HERE/schema.sql yet: schema not applied"
fi

# ---- 2. Azurite in place of Azure Blob Storage ----
if [ ! -x "$HERE/node_modules/.bin/azurite-blob" ]; then
    if [ -f "$HERE/package-lock.json" ]; then
        (cd "$HERE" && npm ci --no-audit --no-fund)
    else
        (cd "$HERE" && npm install --no-audit --no-fund)
    fi
fi
if ! port_open "$BLOB_PORT"; then
    setsid nohup "$HERE/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort "$BLOB_PORT" \
        --disableTelemetry --skipApiVersionCheck --location "$DATA/azurite" --silent \
        >"$DATA/azurite.log" 2>&1 </dev/null &
fi
wait_port Azurite "$BLOB_PORT" "$DATA/azurite.log"

# ---- 3. HTTP responder for the connectivity check ----
if ! port_open "$HTTP_PORT"; then
    setsid nohup python3 -m http.server "$HTTP_PORT" --bind 127.0.0.1 --directory "$DATA/www" \
        >"$DATA/http.log" 2>&1 </dev/null &
fi
wait_port "HTTP responder" "$HTTP_PORT" "$DATA/http.log"
