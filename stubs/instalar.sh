#!/usr/bin/env bash
# Instala y prepara lo que necesitan las pruebas y el arranque contra los stand-ins: paquetes de
# Debian (MariaDB, Chromium, Xvfb, Xlib), la BD intranet, la compilación del robot y del portal
# stand-in, la carpeta Chromium de Playwright (.stubs/ms-playwright) y libuser32.dll.so. Idempotente.
set -euo pipefail
raiz=$(cd "$(dirname "$0")/.." && pwd)
paquetes="mariadb-server mariadb-client chromium xvfb xauth libx11-dev gcc openssl python3"
faltan=$(for p in $paquetes; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$faltan" ]; then
  apt-get update -q >/dev/null
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $faltan >/dev/null
fi
bash "$raiz/stubs/mariadb_setup.sh"
dotnet build "$raiz/src" -nologo -v q -clp:ErrorsOnly
dotnet build "$raiz/stubs/lornerel" -o "$raiz/.stubs/lornerel" -nologo -v q -clp:ErrorsOnly
bash "$raiz/stubs/chromium_setup.sh" "$raiz/.stubs/ms-playwright" "$raiz/src/bin/Debug/net10.0"
mkdir -p "$raiz/.stubs/user32"
gcc -shared -fPIC -o "$raiz/.stubs/user32/libuser32.dll.so" "$raiz/stubs/user32/user32.c" -lX11
