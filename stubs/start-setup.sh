#!/usr/bin/env bash
# Runs AlriVan.Setup under Wine, which stands in for Windows here. It installs what it needs, publishes
# the Setup self-contained for Windows, builds the ncrypt stand-in (stubs/wine-ncrypt) that Wine
# lacks for the Setup's signature checks, makes sure the server stand-in runs, starts Xvfb when
# there is no display, and runs the Setup's window until it closes.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run="$here/.run"
mkdir -p "$run"
case "$(uname -m)" in aarch64|arm64) rid=win-arm64 ;; *) rid=win-x64 ;; esac

missing=()
command -v wine > /dev/null || missing+=(wine wine64)
command -v Xvfb > /dev/null || missing+=(xvfb)
command -v x86_64-w64-mingw32-gcc > /dev/null || [ "$rid" != win-x64 ] || missing+=(gcc-mingw-w64-x86-64)
command -v curl > /dev/null || missing+=(curl)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" > /dev/null
fi

setup="$run/setup-$rid"
dotnet publish "$here/../003_AlriVanSetup/AlriVan.Setup.csproj" -c Release -r "$rid" --self-contained -nologo -v q \
  -o "$setup" > "$run/publish.log" || { cat "$run/publish.log"; exit 1; }
if [ "$rid" = win-x64 ]; then
  x86_64-w64-mingw32-gcc -shared -O2 -o "$setup/ncrypt.dll" "$here/wine-ncrypt/ncrypt.c" -lbcrypt
fi

curl -sf -o /dev/null https://lizenz.example/updates/alrivan/stable.json 2> /dev/null || "$here/start-server.sh"

if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" > /dev/null || { Xvfb :99 -screen 0 1280x800x24 > "$run/xvfb.log" 2>&1 & sleep 2; }
fi
export WINEDEBUG=-all
# Without Wine's Mono and Gecko, which the Setup does not use, the first start asks for no downloads.
[ -d "${WINEPREFIX:-$HOME/.wine}" ] || WINEDLLOVERRIDES="mscoree,mshtml=" wineboot -i > "$run/wineboot.log" 2>&1
WINEDLLOVERRIDES="ncrypt=n,b" wine "$setup/AlriVan.Setup.exe"
