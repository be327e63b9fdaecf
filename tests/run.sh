#!/usr/bin/env bash
# The README's test command: makes MariaDB ready on this machine (installs mariadb-server when it
# is missing, starts it when it isn't running, creates the test database and user), then builds
# and runs every test of the solution. Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mariadbd >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start || (mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld && (mysqld_safe >/dev/null 2>&1 &))
  for _ in $(seq 1 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi

mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS teltatro_test;
CREATE USER IF NOT EXISTS 'teltatro'@'localhost' IDENTIFIED BY 'teltatro';
CREATE USER IF NOT EXISTS 'teltatro'@'127.0.0.1' IDENTIFIED BY 'teltatro';
GRANT ALL PRIVILEGES ON teltatro_test.* TO 'teltatro'@'localhost';
GRANT ALL PRIVILEGES ON teltatro_test.* TO 'teltatro'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL

export TELTATRO_MYSQL_TEST_CONNECTION="Server=localhost;Port=3306;Database=teltatro_test;User ID=teltatro;Password=teltatro;"
dotnet test TELTATRO.Data.sln
