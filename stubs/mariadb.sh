#!/usr/bin/env bash
# Stand-in for the host's Oracle database: installs and starts MariaDB when needed, makes the database and its user, loads the schema.
set -e
cd "$(dirname "$0")"
if ! command -v mariadbd >/dev/null; then
	apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -yq mariadb-server >/dev/null
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb -e "CREATE DATABASE IF NOT EXISTS jpl; CREATE USER IF NOT EXISTS 'jpl'@'localhost' IDENTIFIED BY 'jpl'; GRANT ALL ON jpl.* TO 'jpl'@'localhost';"
mariadb jpl < schema.sql
