#!/usr/bin/env bash
# Starts the site as it runs here: a private MariaDB (loaded from db/ the first time), the SQL
# Server stand-in stubs/SqlServer on 127.0.0.1:1433, and Mono's FastCGI server behind nginx on
# 127.0.0.1:8080. Starting twice does not fail; ./stop.sh ends what this started.
set -euo pipefail
cd "$(dirname "$0")"
top=$(pwd)
run=$top/.run
mkdir -p "$run"

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_port() { for _ in $(seq 1 240); do up "$1" && return 0; sleep 0.5; done; echo "port $1 did not open, see $run/$2" >&2; exit 1; }

# MariaDB, own datadir, 127.0.0.1:3307
if ! up 3307; then
  if [ ! -d "$run/mariadb/mysql" ]; then
    mariadb-install-db --no-defaults --datadir="$run/mariadb" --user=root \
      --auth-root-authentication-method=normal --skip-test-db >"$run/mariadb-install.log" 2>&1
    fresh=1
  fi
  mariadbd --no-defaults --datadir="$run/mariadb" --user=root --bind-address=127.0.0.1 --port=3307 \
    --socket="$run/mysqld.sock" --pid-file="$run/mysqld.pid" --lower-case-table-names=1 \
    --log-error="$run/mariadb.log" >/dev/null 2>&1 &
  wait_port 3307 mariadb.log
fi
if [ -n "${fresh:-}" ] || ! mariadb -h127.0.0.1 -P3307 -uroot -e 'use lims' 2>/dev/null; then
  mariadb -h127.0.0.1 -P3307 -uroot -e 'create database lims'
  cat db/*.sql | mariadb -h127.0.0.1 -P3307 -uroot lims
fi

# The SQL Server stand-in, 127.0.0.1:1433
if ! up 1433; then
  dotnet build stubs/SqlServer -c Release -o "$run/sqlserver" >"$run/sqlserver-build.log" 2>&1 \
    || { cat "$run/sqlserver-build.log"; exit 1; }
  nohup dotnet "$run/sqlserver/SqlServer.dll" >"$run/sqlserver.log" 2>&1 &
  echo $! >"$run/sqlserver.pid"
  wait_port 1433 sqlserver.log
fi

# Mono's FastCGI server on 127.0.0.1:9000 with src/ as the application root, nginx on 8080
if ! up 9000; then
  MONO_IOMAP=all nohup fastcgi-mono-server4 --applications=/:"$top/src" \
    --socket=tcp:127.0.0.1:9000 --logfile="$run/fastcgi.log" >"$run/fastcgi.out" 2>&1 &
  echo $! >"$run/fastcgi.pid"
  wait_port 9000 fastcgi.out
fi
if ! up 8080; then
  sed "s#@RUN@#$run#g" nginx.conf >"$run/nginx.conf"
  nginx -c "$run/nginx.conf" -p "$run"
  wait_port 8080 nginx.log
fi
echo "http://127.0.0.1:8080/ReceivedChallan.aspx"
