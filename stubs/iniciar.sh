#!/usr/bin/env bash
# Prepara la máquina, compila el programa, apunta sus direcciones del SII al SII de prueba
# (localhost:18090, ping a localhost) y lo inicia. Sin pantalla: xvfb-run -a bash stubs/iniciar.sh
set -e
cd "$(dirname "$0")/.."
bash stubs/preparar.sh
dotnet build src -v q -nologo
cd src/bin/Debug/net48
sed -i -e 's#https://[a-z]*\.sii\.cl/#http://localhost:18090/#' -e 's#"google.com"#"localhost"#' CALRIZO.exe.config
exec mono CALRIZO.exe
