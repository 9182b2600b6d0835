#!/usr/bin/env bash
# Arranca GarteTo con las banderas dadas contra los stand-ins (MariaDB, Chromium de Debian, portal
# LorneRel en 127.0.0.1:${LORNEREL_PORTAL_PORT:-8443} con stubs/lornerel/datos.json o
# LORNEREL_STUB_DATOS, user32 sobre Xlib y Xvfb), en la carpeta run/ (ignorada por git).
# Uso: bash stubs/garteto.sh --estado
set -euo pipefail
raiz=$(cd "$(dirname "$0")/.." && pwd)
bash "$raiz/stubs/instalar.sh" >/dev/null
puerto=${LORNEREL_PORTAL_PORT:-8443}
if ! (exec 3<>"/dev/tcp/127.0.0.1/$puerto") 2>/dev/null; then
  nohup dotnet "$raiz/.stubs/lornerel/LorneRelStub.dll" "${LORNEREL_STUB_DATOS:-$raiz/stubs/lornerel/datos.json}" \
    --port "$puerto" >"$raiz/.stubs/lornerel.log" 2>&1 &
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$puerto") 2>/dev/null && break; sleep 0.2; done
fi
mkdir -p "$raiz/run" && cd "$raiz/run"
# Credenciales locales del usuario de demostración del stand-in, si aún no hay.
robot='C:\Solvirel_dodom\lornerel_robot'
if [ ! -f "$robot/credentials.local.json" ]; then
  mkdir -p "$robot"
  echo '{"entries":{"lornerel.web":{"username":"robot@solvirel.example","password":"Lornerel-2026"},"lornerel.crypto":{"key":"clave-demo-stand-in"}}}' \
    >"$robot/credentials.local.json"
fi
export LORNEREL_PLAYWRIGHT_BROWSERS="$raiz/.stubs/ms-playwright" LORNEREL_PORTAL_PORT="$puerto"
export LD_LIBRARY_PATH="$raiz/.stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a "$raiz/src/bin/Debug/net10.0/GarteTo" "$@"; fi
exec "$raiz/src/bin/Debug/net10.0/GarteTo" "$@"
