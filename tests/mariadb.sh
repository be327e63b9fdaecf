# Makes MariaDB ready on this machine (installs mariadb-server when it is missing, starts it when
# it isn't running, creates the test databases and user) and exports its connection string in
# TELTATRO_MYSQL_TEST_CONNECTION. Sourced by tests/run.sh and the README's example command; run as
# root.
if [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start || (mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld && (mysqld_safe >/dev/null 2>&1 &))
  for _ in $(seq 1 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi

mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS teltatro_test;
CREATE DATABASE IF NOT EXISTS teltatro_other;
CREATE USER IF NOT EXISTS 'teltatro'@'localhost' IDENTIFIED BY 'teltatro';
CREATE USER IF NOT EXISTS 'teltatro'@'127.0.0.1' IDENTIFIED BY 'teltatro';
GRANT ALL PRIVILEGES ON teltatro_test.* TO 'teltatro'@'localhost';
GRANT ALL PRIVILEGES ON teltatro_test.* TO 'teltatro'@'127.0.0.1';
GRANT ALL PRIVILEGES ON teltatro_other.* TO 'teltatro'@'localhost';
GRANT ALL PRIVILEGES ON teltatro_other.* TO 'teltatro'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL

export TELTATRO_MYSQL_TEST_CONNECTION="Server=localhost;Port=3306;Database=teltatro_test;User ID=teltatro;Password=teltatro;"
