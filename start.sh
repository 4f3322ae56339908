#!/usr/bin/env bash
# Lays out the stand-in client with the built launcher in run/Client and starts the window: on
# $DISPLAY, or in an Xvfb of its own where there is none. DRARENIX_UPDATE_URL, where set, is the
# update address written into the launcher's configuration.
set -euo pipefail
cd "$(dirname "$0")"
[ -f src/bin/Debug/net48/DrareNix.exe ] && [ -f stubs/build/mono-config ] || { echo "Run ./test.sh first." >&2; exit 1; }
client=run/Client
mkdir -p "$client"
# The client's own files are laid out once, so what the launcher saves or updates stays.
cp -rn stubs/client/. stubs/build/main.exe "$client"/
cp src/bin/Debug/net48/DrareNix.exe src/bin/Debug/net48/DrareNix.exe.config "$client"/
if [ -n "${DRARENIX_UPDATE_URL:-}" ]; then
  sed -i "s|key=\"UpdateUrl\" value=\"[^\"]*\"|key=\"UpdateUrl\" value=\"$DRARENIX_UPDATE_URL\"|" "$client/DrareNix.exe.config"
fi
identity="$client/Data/DrareNix/client-identity.json"
if [ ! -f "$identity" ]; then
  mkdir -p "$(dirname "$identity")"
  hash() { sha256sum "$1" | cut -d' ' -f1 | tr a-f A-F; }
  printf '{"MainSha256":"%s","IgcSha256":"%s","Realm":"GRAND MU X100"}\n' \
    "$(hash "$client/main.exe")" "$(hash "$client/IGC.dll")" > "$identity"
fi
export MONO_CONFIG="$PWD/stubs/build/mono-config"
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:${XVFB_DISPLAY:-99}
  Xvfb "$DISPLAY" -screen 0 1920x1080x24 -nolisten tcp >/dev/null 2>&1 &
  xvfb=$!
  trap 'kill $xvfb 2>/dev/null' EXIT
  sleep 1
  echo "No display: the window is on Xvfb at DISPLAY=$DISPLAY"
fi
mono "$client/DrareNix.exe" "$@"
