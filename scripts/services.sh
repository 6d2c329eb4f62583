# Sourced by start.sh and test.sh: starts and stops what Scramble needs on this machine, namely
# MariaDB with the schema, the SQL Server stand-in (stubs/SqlServerStandIn) and the web host
# (fastcgi-mono-server4 behind nginx). RUN is the folder for logs, pid files and nginx's files.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
RUN=${RUN:-/tmp/scramble}

# setting KEY WEB_CONFIG: the value of an appSettings key
setting() {
	sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$2"
}

# wait_port PORT: waits up to 60 s for a listener on 127.0.0.1:PORT
wait_port() {
	for _ in $(seq 600); do
		(exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
		sleep 0.1
	done
	echo "nothing listens on port $1" >&2
	return 1
}

# db_setup DATABASE USER PASSWORD [fresh]: starts MariaDB, creates the database and its user and
# loads the schema; with "fresh", drops the database first.
db_setup() {
	mkdir -p "$RUN"
	if ! service mariadb status >/dev/null 2>&1; then
		service mariadb start >/dev/null
		touch "$RUN/mariadb.started"
	fi
	if [ "${4:-}" = fresh ]; then
		mariadb -e "DROP DATABASE IF EXISTS \`$1\`"
	fi
	mariadb -e "CREATE DATABASE IF NOT EXISTS \`$1\`;
		CREATE USER IF NOT EXISTS '$2'@'localhost' IDENTIFIED BY '$3';
		CREATE USER IF NOT EXISTS '$2'@'127.0.0.1' IDENTIFIED BY '$3';
		GRANT ALL ON \`$1\`.* TO '$2'@'localhost';
		GRANT ALL ON \`$1\`.* TO '$2'@'127.0.0.1';"
	if [ -z "$(mariadb -N "$1" -e "SHOW TABLES LIKE 'scpics'")" ]; then
		mariadb "$1" < "$ROOT/Talrorel.Drawing.Scramble/sql/scramble.sql"
	fi
}

# standin_start PORT: starts the SQL Server stand-in (built by the solution)
standin_start() {
	mkdir -p "$RUN"
	dotnet "$ROOT/stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll" "$1" > "$RUN/standin.log" 2>&1 &
	echo $! > "$RUN/standin.pid"
	wait_port "$1"
}

# web_start APP_DIR PORT FASTCGI_PORT: serves APP_DIR (its pages, Web.config and bin/)
web_start() {
	mkdir -p "$RUN/nginx"
	sed -e "s|@APP@|$1|g" -e "s|@PORT@|$2|g" -e "s|@FASTCGI_PORT@|$3|g" -e "s|@RUN@|$RUN|g" \
		"$ROOT/ScrambleWebApp/nginx.conf" > "$RUN/nginx.conf"
	fastcgi-mono-server4 /applications=/:"$1" /socket=tcp:127.0.0.1:"$3" > "$RUN/fastcgi.log" 2>&1 &
	echo $! > "$RUN/fastcgi.pid"
	nginx -c "$RUN/nginx.conf" &
	echo $! > "$RUN/nginx.pid"
	wait_port "$3" && wait_port "$2"
}

# stop_all: stops what db_setup, standin_start and web_start started
stop_all() {
	for f in "$RUN"/*.pid; do
		[ -e "$f" ] && kill "$(cat "$f")" 2>/dev/null
		rm -f "$f"
	done
	if [ -e "$RUN/mariadb.started" ]; then
		rm -f "$RUN/mariadb.started"
		service mariadb stop >/dev/null
	fi
	return 0
}
