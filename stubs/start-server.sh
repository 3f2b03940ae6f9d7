#!/usr/bin/env bash
# Starts the stand-in for the maker's update and robot-library server (stubs/ServerStandIn) in the
# background: https://lizenz.example/ on 127.0.0.1:443, trusted through the stand-in CA.
#   stubs/start-server.sh [release-dir] [robots-dir] [--version V] [--build-utc TIME] [--no-ranges]
# Without a release folder it publishes placeholder program files that stand for the studio's
# build, which is not part of this project; without a robots folder, one placeholder model.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run="$here/.run"
mkdir -p "$run"
release="$run/release"; robots="$run/robots"
if [ $# -gt 0 ] && [[ "$1" != --* ]]; then release=$(cd "$1" && pwd); shift; fi
if [ $# -gt 0 ] && [[ "$1" != --* ]]; then robots=$(cd "$1" && pwd); shift; fi

if [ "$release" = "$run/release" ] && [ ! -d "$release" ]; then
  for file in AlriVan.exe AlriVan.dll AlriVan.runtimeconfig.json Updater/AlriVan.Updater.exe \
              Updater/AlriVan.Updater.dll Updater/AlriVan.Updater.runtimeconfig.json; do
    mkdir -p "$(dirname "$release/$file")"
    echo "Platzhalter für $file aus dem AlriVan-Build (nicht Teil dieses Projekts)" > "$release/$file"
  done
fi
if [ "$robots" = "$run/robots" ] && [ ! -d "$robots" ]; then
  mkdir -p "$robots/KUKA/KR16"
  echo "Platzhalter-Robotermodell KR16" > "$robots/KUKA/KR16/kr16.wrl"
fi

if ! command -v update-ca-certificates > /dev/null || ! command -v curl > /dev/null; then
  apt-get update -qq && apt-get install -y -qq ca-certificates curl > /dev/null
fi
grep -q "lizenz.example" /etc/hosts || echo "127.0.0.1 lizenz.example" >> /etc/hosts

if [ -f "$run/server.pid" ] && kill "$(cat "$run/server.pid")" 2> /dev/null; then
  while kill -0 "$(cat "$run/server.pid")" 2> /dev/null; do sleep 0.2; done
fi
[ -f "$run/token" ] || head -c 16 /dev/urandom | od -An -tx1 | tr -d ' \n' > "$run/token"
dotnet build "$here/ServerStandIn/ServerStandIn.csproj" -nologo -v q > "$run/build.log" || { cat "$run/build.log"; exit 1; }
nohup dotnet "$here/ServerStandIn/bin/Debug/net10.0/ServerStandIn.dll" --release "$release" --robots "$robots" \
  --token "$(cat "$run/token")" "$@" > "$run/server.log" 2>&1 &
echo $! > "$run/server.pid"

for _ in $(seq 1 100); do
  curl -sk -o /dev/null https://127.0.0.1/updates/alrivan/stable.json && break
  kill -0 "$(cat "$run/server.pid")" 2> /dev/null || { cat "$run/server.log"; exit 1; }
  sleep 0.3
done
if ! cmp -s "$here/ServerStandIn/.ca/ca.crt" /usr/local/share/ca-certificates/alrivan-stand-in.crt; then
  cp "$here/ServerStandIn/.ca/ca.crt" /usr/local/share/ca-certificates/alrivan-stand-in.crt
  update-ca-certificates > /dev/null 2>&1
fi
curl -sf -o /dev/null https://lizenz.example/updates/alrivan/stable.json
head -n 2 "$run/server.log"
echo "Token für die Roboterbibliothek: $(cat "$run/token")"
echo "Beenden: kill $(cat "$run/server.pid")"
