#!/usr/bin/env bash
# Installs what the build and the tests need, builds, and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

packages=(mono-complete mono-fastcgi-server4 nginx mariadb-server python3 curl)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

# MariaDB for DataAccess_MySql: the database and user that "ConnectString_API" in tests/App.config names.
mysqladmin ping >/dev/null 2>&1 || service mariadb start
mysql -e "CREATE DATABASE IF NOT EXISTS backend_test CHARACTER SET utf8mb4;
  CREATE USER IF NOT EXISTS 'backend'@'127.0.0.1' IDENTIFIED BY 'backend';
  GRANT ALL ON backend_test.* TO 'backend'@'127.0.0.1';"

# The SQL Server stand-in for DataAccess (stubs/tds_server.py), on the address that "ConnectString" names.
work=$(mktemp -d)
python3 stubs/tds_server.py --port 14330 --db "$work/backend.sqlite3" &
tds=$!
# The example site with the logging API stand-in, for SafetyCheck as a site runs it.
export EXAMPLE_REPORTS="$work/reports.log"
REPORTS="$EXAMPLE_REPORTS" example/run.sh > "$work/example.log" 2>&1 &
site=$!
trap 'kill $tds $site 2>/dev/null; wait; rm -rf "$work"' EXIT
for _ in $(seq 50); do (echo >/dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.2; done
for _ in $(seq 120); do curl -sf -o /dev/null http://127.0.0.1:8090/Default.aspx && break; sleep 1; done

dotnet test tests/FrameWork.Tests.csproj
