#!/usr/bin/env bash
# MariaDB (Debian) for the MySQL resource tests: installs it when missing, starts it on loopback
# and creates the test database and user. The tests read PRITADOR_TEST_MYSQL (default below).
# Called from .ci/run; safe to run again.
set -u

if ! command -v mariadbd >/dev/null 2>&1; then
    (apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server) >/dev/null 2>&1 \
        || { echo "warning: could not install mariadb-server"; exit 0; }
fi

if ! mariadb-admin --protocol=socket ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    nohup mariadbd-safe --bind-address=127.0.0.1 --port=3306 >/dev/null 2>&1 &
    for _ in $(seq 1 30); do
        mariadb-admin --protocol=socket ping >/dev/null 2>&1 && break
        sleep 1
    done
fi

mariadb --protocol=socket <<'SQL' || echo "warning: could not create the MariaDB test database"
CREATE DATABASE IF NOT EXISTS pritador_test;
CREATE USER IF NOT EXISTS 'pritador'@'127.0.0.1' IDENTIFIED BY 'pritador';
CREATE USER IF NOT EXISTS 'pritador'@'localhost' IDENTIFIED BY 'pritador';
GRANT ALL PRIVILEGES ON pritador_test.* TO 'pritador'@'127.0.0.1';
GRANT ALL PRIVILEGES ON pritador_test.* TO 'pritador'@'localhost';
FLUSH PRIVILEGES;
SQL

export PRITADOR_TEST_MYSQL="${PRITADOR_TEST_MYSQL:-Server=127.0.0.1;Port=3306;Database=pritador_test;User ID=pritador;Password=pritador}"
