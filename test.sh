#!/usr/bin/env bash
# Installs what the build and the tests need, builds, and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

packages=(mono-complete mariadb-server)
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

dotnet test tests/FrameWork.Tests.csproj
