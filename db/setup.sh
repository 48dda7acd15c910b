#!/usr/bin/env bash
# Installs PostgreSQL 15 (and poppler-utils, whose pdftotext the PDF test reads with) where missing,
# starts the local cluster, creates the cytevio role and database afresh and loads db/schema.sql.
set -euo pipefail
cd "$(dirname "$0")"
need=()
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
command -v pdftotext >/dev/null || need+=(poppler-utils)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main
pg_ctlcluster "$version" main start 2>/dev/null || pg_ctlcluster "$version" main status >/dev/null
psql_postgres() { su postgres -c "psql -v ON_ERROR_STOP=1 -q $*"; }
psql_postgres "-c 'drop database if exists cytevio with (force)'"
psql_postgres "-c 'drop role if exists cytevio'"
psql_postgres "-c \"create role cytevio login password 'cytevio'\""
psql_postgres "-c 'create database cytevio owner cytevio'"
PGPASSWORD=cytevio psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U cytevio -d cytevio -f schema.sql
echo "database cytevio ready"
