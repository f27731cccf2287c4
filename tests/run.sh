#!/usr/bin/env bash
# Builds GISquirrel and runs its tests against a throwaway PostgreSQL/PostGIS cluster on loopback.
# Installs PostGIS (Debian's postgresql-15-postgis-3) when it is missing; the tests find the server
# through the environment variable GISQUIRREL_TEST_PG (an Npgsql connection string).
set -euo pipefail
cd "$(dirname "$0")/.."

pgbin=/usr/lib/postgresql/15/bin
if [ ! -f /usr/share/postgresql/15/extension/postgis.control ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql-15-postgis-3 >/dev/null
fi

port=${GISQUIRREL_TEST_PG_PORT:-54329}
dir=$(mktemp -d)
chown postgres "$dir"
runuser -u postgres -- "$pgbin/initdb" -D "$dir/data" -A trust -U postgres >/dev/null
runuser -u postgres -- "$pgbin/pg_ctl" -D "$dir/data" -l "$dir/log" -w \
    -o "-p $port -k $dir -c listen_addresses=127.0.0.1" start >/dev/null
trap 'runuser -u postgres -- "$pgbin/pg_ctl" -D "$dir/data" -m fast -w stop >/dev/null; rm -rf "$dir"' EXIT
"$pgbin/psql" -q -h 127.0.0.1 -p "$port" -U postgres -c "CREATE DATABASE gisquirrel_test" >/dev/null
"$pgbin/psql" -q -h 127.0.0.1 -p "$port" -U postgres -d gisquirrel_test -c "CREATE EXTENSION postgis" >/dev/null
export GISQUIRREL_TEST_PG="Host=127.0.0.1;Port=$port;Database=gisquirrel_test;Username=postgres"

dotnet build GISquirrel.sln -nologo -v q -clp:ErrorsOnly
set +e
dotnet test tests/GISquirrel.Pro.Tests.csproj --no-build -nologo 2>&1 | tee "$dir/test.log"
status=${PIPESTATUS[0]}
set -e
summary=$(grep -Eo 'Failed: *[0-9]+, Passed: *[0-9]+' "$dir/test.log" | tail -n 1 || true)
[ -n "$summary" ] && echo "$summary" | sed -E 's/Failed: *([0-9]+), Passed: *([0-9]+)/\2 passed, \1 failed/'
exit "$status"
