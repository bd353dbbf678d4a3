#!/usr/bin/env bash
# Builds the solution, starts PostgreSQL and the SQL Server stand-in (stubs/SqlServer) on 127.0.0.1,
# runs the tests under Mono and stops what it started.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
sqlport=14330
pgport=55432
work="$(mktemp -d)"
chmod 755 "$work"
pgbin="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)"
as_postgres() { if [ "$(id -u)" = 0 ]; then chown postgres "$work"; runuser -u postgres -- "$@"; else "$@"; fi; }
standin=""
cleanup() {
    [ -n "$standin" ] && kill "$standin" 2>/dev/null || true
    as_postgres "$pgbin/pg_ctl" -D "$work/pg" -m fast stop >/dev/null 2>&1 || true
    rm -rf "$work"
}
trap cleanup EXIT

as_postgres "$pgbin/initdb" -D "$work/pg" -A trust -U postgres >/dev/null
as_postgres "$pgbin/pg_ctl" -D "$work/pg" -l "$work/pg/server.log" -w \
    -o "-p $pgport -k $work -c listen_addresses=127.0.0.1" start >/dev/null

dotnet build "$root/TordaRix.sln" -v q -nologo

dotnet "$root/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" $sqlport "$root/sql/schema.sql" \
    "Host=127.0.0.1;Port=$pgport;Username=postgres;Database=tordarix" > "$work/standin.log" 2>&1 &
standin=$!
for _ in $(seq 60); do
    grep -q listening "$work/standin.log" && break
    kill -0 "$standin" 2>/dev/null || { cat "$work/standin.log"; exit 1; }
    sleep 1
done

MONO_IOMAP=all dotnet test "$root/TordaRix.sln" --no-build -nologo "$@"
