#!/usr/bin/env bash
# Installs PostgreSQL from Debian's packages if needed, starts it on 127.0.0.1:5432, creates the
# web_core role and database and loads 002_webcore/db/*.sql (00-schema.sql first, then the areas' files).
set -euo pipefail
cd "$(dirname "$0")/.."

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi

version=$(ls /usr/lib/postgresql | sort -n | tail -1)
if ! pg_lsclusters -h | grep -q "^$version main"; then
    pg_createcluster "$version" main
fi
# Each session's client id names its connections (the SQL trace finds them by it), so each has its own pool.
printf "listen_addresses = '127.0.0.1'\nmax_connections = 300\n" > "/etc/postgresql/$version/main/conf.d/listen.conf"
if ! pg_lsclusters -h | grep -q "^$version main .* online"; then
    pg_ctlcluster "$version" main start
elif [ "$(su postgres -c "psql -tAc 'SHOW listen_addresses'")" != "127.0.0.1" ] \
    || [ "$(su postgres -c "psql -tAc 'SHOW max_connections'")" != "300" ]; then
    pg_ctlcluster "$version" main restart
fi

for _ in $(seq 1 30); do
    pg_isready -h 127.0.0.1 -q && break
    sleep 1
done

su postgres -c "psql -v ON_ERROR_STOP=1 -q" <<'SQL'
DO $$ BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'web_core') THEN
        CREATE ROLE web_core LOGIN PASSWORD 'web_core';
    END IF;
END $$;
SQL
if ! su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'web_core'\"" | grep -q 1; then
    su postgres -c "createdb -O web_core web_core"
fi

for file in 002_webcore/db/*.sql; do
    PGOPTIONS="--client-min-messages=warning" PGPASSWORD=web_core psql -h 127.0.0.1 -U web_core -d web_core -v ON_ERROR_STOP=1 -q -f "$file"
done
