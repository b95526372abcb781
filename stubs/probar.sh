#!/usr/bin/env bash
# Prepara la máquina, levanta el SII de prueba, corre las pruebas y detiene el SII de prueba.
cd "$(dirname "$0")/.."
bash stubs/preparar.sh || exit 1
dotnet test tests
r=$?
pkill -f SiiServidor.exe
exit $r
