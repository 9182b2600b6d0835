#!/usr/bin/env bash
# Stand-in del Chromium de Playwright: prepara en DESTINO una carpeta con la forma que Playwright
# 1.65.1 y Program.BrowsersPathOk esperan, apuntando al Chromium de Debian (/usr/lib/chromium).
# Los envoltorios mapean lornerel.portal.example y login.microsoftonline.com al stand-in del portal
# en 127.0.0.1:${LORNEREL_PORTAL_PORT:-8443} (leído al arrancar el navegador).
# Uso: chromium_setup.sh DESTINO SALIDA_BUILD   (SALIDA_BUILD contiene .playwright/package/browsers.json)
set -euo pipefail
dest=$1; salida=$2
json="$salida/.playwright/package/browsers.json"
rev() { python3 -c "import json,sys; print(next(b['revision'] for b in json.load(open('$json'))['browsers'] if b['name']==sys.argv[1]))" "$1"; }
rc=$(rev chromium); rh=$(rev chromium-headless-shell); rf=$(rev ffmpeg)
if [ "$(uname -m)" = aarch64 ]; then sfx=linux-arm64; else sfx=linux64; fi
envoltorio() { # $1 = ruta del ejecutable
  mkdir -p "$(dirname "$1")"
  cat > "$1" <<'SH'
#!/bin/sh
p=${LORNEREL_PORTAL_PORT:-8443}
exec /usr/lib/chromium/chromium --host-resolver-rules="MAP lornerel.portal.example 127.0.0.1:$p, MAP login.microsoftonline.com 127.0.0.1:$p" --ignore-certificate-errors "$@"
SH
  chmod +x "$1"
}
envoltorio "$dest/chromium-$rc/chrome-$sfx/chrome"
envoltorio "$dest/chromium_headless_shell-$rh/chrome-headless-shell-$sfx/chrome-headless-shell"
mkdir -p "$dest/ffmpeg-$rf"
touch "$dest/chromium-$rc/INSTALLATION_COMPLETE" "$dest/chromium_headless_shell-$rh/INSTALLATION_COMPLETE" "$dest/ffmpeg-$rf/INSTALLATION_COMPLETE"
# chrome.exe real (>500.000 bytes) para la comprobación del robot; un symlink no vale.
[ -f "$dest/chromium-$rc/chrome.exe" ] || ln /usr/lib/chromium/chromium "$dest/chromium-$rc/chrome.exe" 2>/dev/null \
  || cp /usr/lib/chromium/chromium "$dest/chromium-$rc/chrome.exe"
echo "Chromium stand-in listo en $dest (chromium-$rc, $sfx)"
