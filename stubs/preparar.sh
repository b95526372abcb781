#!/usr/bin/env bash
# Stand-in preparation for this machine (Debian, Mono). On Windows the program installs MySQL
# itself (Instalador) and the company brings its own certificate; here MariaDB stands in for the
# MySQL server, init.sql is applied as `mysqld --initialize --init-file` would, and a self-signed
# test certificate stands in for the company's.
set -e
cd "$(dirname "$0")/.."

faltan=""
for p in mono-devel mariadb-server xvfb; do dpkg -s "$p" >/dev/null 2>&1 || faltan="$faltan $p"; done
if [ -n "$faltan" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $faltan
fi

if ! mysqladmin ping >/dev/null 2>&1; then
  (mysqld_safe >/dev/null 2>&1 &)
  for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi

# Raíz sin contraseña (recién instalado): init.sql le da la que usa ExecuteSqlScript.
if mysql -uroot -e 'SELECT 1' >/dev/null 2>&1; then mysql -uroot < src/Resources/init.sql; fi
SQL="mysql -uroot -pYOUR_PASSWORD"
# database.sql no tiene líneas DELIMITER: va entero como un solo texto, igual que en ExecuteSqlScript.
$SQL --delimiter='$$' < src/Resources/database.sql

CN="CALRIZO Pruebas"
if ! certmgr -list -c My 2>/dev/null | grep -q "CN=$CN"; then
  tmp=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$CN" -keyout "$tmp/k.pem" -out "$tmp/c.pem" 2>/dev/null
  openssl pkcs12 -export -in "$tmp/c.pem" -inkey "$tmp/k.pem" -out "$tmp/c.pfx" -passout pass:calrizo \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  certmgr -importKey -c -p calrizo My "$tmp/c.pfx" </dev/null >/dev/null
  certmgr -add -c -p calrizo My "$tmp/c.pfx" </dev/null >/dev/null
  rm -rf "$tmp"
fi

$SQL bdseben -e "INSERT INTO empresa (rUTEmisor, rznSocEmisor, giroEmisor, dirOrigen, cmnaOrigen, certificado)
  SELECT '76123456-0', 'Comercial Calrizo de Prueba', 'Venta al por menor', 'Av. Grecia 8735', 'Peñalolén', '$CN'
  FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM empresa)"

# El SII de prueba (stubs/SiiServidor) en localhost:18090, si no está corriendo.
if ! (exec 3<>/dev/tcp/127.0.0.1/18090) 2>/dev/null; then
  dotnet build stubs/SiiServidor -v q -nologo
  (mono stubs/SiiServidor/bin/Debug/net48/SiiServidor.exe 18090 >/dev/null 2>&1 &)
  for i in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/18090) 2>/dev/null && break; sleep 1; done
fi
