#!/usr/bin/env bash
# The start command: builds everything, starts MariaDB with the database that Web.config names, the
# SQL Server stand-in on the port of conn_server, and the web app under fastcgi-mono-server4 behind
# nginx on WEB_PORT (scripts/scramble.conf). Prints the URL and runs until Ctrl-C.
set -euo pipefail
. "$(dirname "$0")/services.sh"
. "$ROOT/scripts/scramble.conf"
cd "$ROOT"
dotnet build Scramble.sln
CONFIG=$ROOT/ScrambleWebApp/Web.config
db_setup "$(setting conn_database "$CONFIG")" "$(setting conn_username "$CONFIG")" "$(setting conn_password "$CONFIG")"
trap stop_all EXIT
standin_start "$(setting conn_server "$CONFIG" | sed 's/.*,//')"
web_start "$ROOT/ScrambleWebApp" "$WEB_PORT" "$FASTCGI_PORT"
echo "Scramble is running at http://127.0.0.1:$WEB_PORT/ (Ctrl-C stops it)"
wait
