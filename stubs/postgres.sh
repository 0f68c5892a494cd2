#!/usr/bin/env bash
# Stand-in for the Oracle database: installs Debian's PostgreSQL where it is missing, starts it,
# creates the login and database ekb with the password that src/EPBatchFacility.xml holds, and
# loads stubs/calendar.sql. Safe to run again: the sample calendar is laid anew around today.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v pg_lsclusters >/dev/null || [ -z "$(pg_lsclusters -h)" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
for cluster in $(pg_lsclusters -h | awk '$4 != "online" { print $1 "/" $2 }'); do
    pg_ctlcluster "${cluster%/*}" "${cluster#*/}" start
done
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -v login=ekb -v password=ekb <<'SQL'
SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', :'login', :'password')
WHERE  NOT EXISTS (SELECT FROM pg_roles WHERE rolname = :'login') \gexec
SELECT format('CREATE DATABASE %I OWNER %I', :'login', :'login')
WHERE  NOT EXISTS (SELECT FROM pg_database WHERE datname = :'login') \gexec
SQL
PGPASSWORD=ekb PGOPTIONS=--client-min-messages=warning psql -q -v ON_ERROR_STOP=1 -h localhost -U ekb -d ekb -f calendar.sql
