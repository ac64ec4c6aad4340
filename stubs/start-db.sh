#!/usr/bin/env bash
# SQL Server stand-in: starts MariaDB on 127.0.0.1 with stubs/mariadb.cnf and creates the
# NorthWind database, the login that CMadoxc64Com uses, GETDATE() and the schema.
# Quick and harmless when the server is already up.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=/var/lib/backend-db
sock=/run/backend-db/mysqld.sock
if ! command -v mariadbd >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! mariadb-admin --socket=$sock ping >/dev/null 2>&1; then
  service mariadb stop >/dev/null 2>&1 || true
  mkdir -p /run/backend-db && chown mysql:mysql /run/backend-db
  if [ ! -d $data/mysql ]; then
    mariadb-install-db --defaults-file="$here/mariadb.cnf" --datadir=$data --user=mysql >/dev/null
  fi
  nohup mariadbd --defaults-file="$here/mariadb.cnf" --datadir=$data --socket=$sock --user=mysql \
    >/tmp/backend-db.log 2>&1 &
  for i in $(seq 60); do mariadb-admin --socket=$sock ping >/dev/null 2>&1 && break; sleep 1; done
fi
db="mariadb --socket=$sock"
$db -e "CREATE DATABASE IF NOT EXISTS northwind CHARACTER SET utf8mb4;
CREATE FUNCTION IF NOT EXISTS northwind.GETDATE() RETURNS DATETIME RETURN NOW();
CREATE USER IF NOT EXISTS 'cmadoxc'@'127.0.0.1' IDENTIFIED BY 'cmadoxc64';
GRANT ALL ON northwind.* TO 'cmadoxc'@'127.0.0.1';"
if [ "$($db -N -e "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema='northwind'")" = 0 ]; then
  $db northwind < "$here/../src/JaldeFen/Adoxc/schema.sql"
fi
