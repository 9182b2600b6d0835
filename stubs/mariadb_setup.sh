#!/usr/bin/env bash
# Prepara la BD de la cola con MariaDB real (stand-in del servidor de la intranet): arranca MariaDB
# si no corre, con TLS (certificado autofirmado; CredencialesBd exige SslMode=Required), crea la BD
# intranet, la cuenta robot.usuario con la contraseña del código y carga sql/intranet.sql. Idempotente.
set -euo pipefail
raiz=$(cd "$(dirname "$0")/.." && pwd)
ssl=/etc/mysql/garteto-ssl
cnf=/etc/mysql/mariadb.conf.d/99-garteto.cnf
if [ ! -f "$ssl/server-key.pem" ]; then
  mkdir -p "$ssl"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -keyout "$ssl/server-key.pem" -out "$ssl/server-cert.pem" 2>/dev/null
  chown -R mysql:mysql "$ssl"
fi
cat > "$cnf" <<CNF
[mysqld]
bind-address = 127.0.0.1
port = ${LORNEREL_DB_PORT:-3306}
ssl-cert = $ssl/server-cert.pem
ssl-key = $ssl/server-key.pem
CNF
sql() { mariadb -uroot "$@"; }
if sql -e "SELECT 1" >/dev/null 2>&1 && [ "$(sql -N -e "SELECT @@have_ssl")" != YES ]; then
  mariadb-admin -uroot shutdown; sleep 1
fi
if ! sql -e "SELECT 1" >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (nohup mysqld_safe --user=mysql >/dev/null 2>&1 &)
  for _ in $(seq 60); do sql -e "SELECT 1" >/dev/null 2>&1 && break; sleep 1; done
fi
sql <<SQL
CREATE DATABASE IF NOT EXISTS intranet CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'robot.usuario'@'localhost' IDENTIFIED BY '<DB_PASSWORD>';
CREATE USER IF NOT EXISTS 'robot.usuario'@'%' IDENTIFIED BY '<DB_PASSWORD>';
GRANT ALL ON intranet.* TO 'robot.usuario'@'localhost';
GRANT ALL ON intranet.* TO 'robot.usuario'@'%';
SQL
sql intranet < "$raiz/sql/intranet.sql"
echo "MariaDB lista: intranet en 127.0.0.1:${LORNEREL_DB_PORT:-3306} (TLS $(sql -N -e "SELECT @@have_ssl"))"
