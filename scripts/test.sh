#!/usr/bin/env bash
# The test command: builds everything, starts MariaDB with a fresh test database, the SQL Server
# stand-in and the web host on a copy of the app that points at that database, runs all the tests
# and stops what it started.
set -euo pipefail
RUN=/tmp/scramble-test
. "$(dirname "$0")/services.sh"
cd "$ROOT"
dotnet build Scramble.sln
CONFIG=ScrambleWebApp/Web.config
USER_NAME=$(setting conn_username $CONFIG)
PASSWORD=$(setting conn_password $CONFIG)
export SCRAMBLE_SERVER=127.0.0.1,14331 SCRAMBLE_DATABASE=scramble_test SCRAMBLE_USERNAME="$USER_NAME" \
	SCRAMBLE_PASSWORD="$PASSWORD" SCRAMBLE_URL=http://127.0.0.1:18080/
trap stop_all EXIT
rm -rf "$RUN"
mkdir -p "$RUN/app"
db_setup scramble_test "$USER_NAME" "$PASSWORD" fresh
standin_start 14331
cp -r ScrambleWebApp/*.aspx ScrambleWebApp/*.asmx ScrambleWebApp/Global.asax ScrambleWebApp/bin "$RUN/app"
sed -e "s/\"conn_server\" value=\"[^\"]*\"/\"conn_server\" value=\"$SCRAMBLE_SERVER\"/" \
	-e "s/\"conn_database\" value=\"[^\"]*\"/\"conn_database\" value=\"$SCRAMBLE_DATABASE\"/" $CONFIG > "$RUN/app/Web.config"
web_start "$RUN/app" 18080 19000
dotnet test tests/Scramble.Tests/Scramble.Tests.csproj --no-build
