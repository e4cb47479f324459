#!/usr/bin/env bash
# Starts this machine's PostgreSQL for ALLERIO, safe to run again. It serves the target databases
# target_db1 and target_db2 and, through the Oracle stand-in in stubs/Oracle.DataAccess, the Oracle
# databases FENRINO and MYHRMS as fenrino and myhrms. The roles get the password that the Oracle
# connection strings name and that the README's start passes in PGPASSWORD.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q . || pg_createcluster "$version" main
read -r version cluster port _ _ datadir _ < <(pg_lsclusters -h | head -n 1)
if ! pg_isready -q -p "$port"; then
    # A server that was killed leaves its lock files behind, and their process number may still be taken.
    rm -f "$datadir/postmaster.pid" "/var/run/postgresql/.s.PGSQL.$port.lock"
    pg_ctlcluster "$version" "$cluster" start
fi

runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -v password='<password>' <<'SQL'
SELECT format('CREATE ROLE %I LOGIN', name) FROM unnest(ARRAY['app_user', 'hrms_user']) AS name
 WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = name) \gexec
ALTER ROLE postgres PASSWORD :'password';
ALTER ROLE app_user PASSWORD :'password';
ALTER ROLE hrms_user PASSWORD :'password';
SELECT format('CREATE DATABASE %I OWNER %I', name, owner)
  FROM (VALUES ('fenrino', 'app_user'), ('myhrms', 'hrms_user'), ('target_db1', 'postgres'), ('target_db2', 'postgres')) AS db(name, owner)
 WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = name) \gexec
SQL

export PGPASSWORD='<password>'
fenrino=(psql -h 127.0.0.1 -U app_user -d fenrino -q -v ON_ERROR_STOP=1)
if [ -z "$("${fenrino[@]}" -tAc "SELECT to_regclass('oracle_to_postgrace')")" ]; then
    "${fenrino[@]}" -f sql/ORACLE_TO_POSTGRACE.sql
fi
