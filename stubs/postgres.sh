#!/usr/bin/env bash
# Makes PostgreSQL ready for the stand-in SQL Server on this machine: installs Debian's
# postgresql when it is missing, starts its cluster and lets the current user connect.
set -euo pipefail
if ! command -v pg_lsclusters >/dev/null || [ -z "$(pg_lsclusters -h 2>/dev/null)" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
read -r version cluster _ < <(pg_lsclusters -h | head -n 1)
pg_ctlcluster "$version" "$cluster" start 2>/dev/null || true
user=$(id -un)
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = '$user'\"" | grep -q 1 \
    || su postgres -c "psql -qc 'CREATE ROLE \"$user\" SUPERUSER LOGIN'"
