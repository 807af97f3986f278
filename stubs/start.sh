#!/usr/bin/env bash
# Starts the launcher against the stand-ins: publishes the launcher into an empty install folder, publishes a release
# of the stand-in game and a few data files into a feed, serves the feed and the stand-in API on 127.0.0.1, and runs
# the launcher with the settings pointing there. Usage: stubs/start.sh [launcher command]
set -euo pipefail
cd "$(dirname "$0")/.."
demo=$(mktemp -d)
port=${PORT:-5080}
dotnet publish src/VelneZo.Launcher -c Release --use-current-runtime -o "$demo/install" -v quiet
dotnet publish stubs/BNLReborn -c Release --use-current-runtime -p:DebugType=none -o "$demo/release" -v quiet
mkdir -p "$demo/release/data"
for map in arena harbor tower; do echo "BNL Reborn map: $map" > "$demo/release/data/$map.map"; done
dotnet build stubs/UpdateServer -c Release -v quiet -nologo
dotnet run --project stubs/UpdateServer -c Release --no-build -- publish "$demo/release" "$demo/feed" --version 1.0.0
dotnet run --project stubs/UpdateServer -c Release --no-build -- serve "$demo/feed" --port "$port" \
    --access-token demo-token --steam-id 76561197960287930 --display-name "Demo Player" > "$demo/server.log" 2>&1 &
server=$!
trap 'kill $server' EXIT
until curl -sf -o /dev/null "http://127.0.0.1:$port/update-public-key.pem"; do sleep 0.5; done
BNL_REBORN_UPDATE_URL="http://127.0.0.1:$port/" BNL_REBORN_ALLOW_INSECURE_UPDATE_ORIGIN=1 \
BNL_REBORN_ALLOW_EXTERNAL_UPDATE_KEY=1 BNL_REBORN_UPDATE_PUBLIC_KEY_PATH="$demo/feed/update-public-key.pem" \
BNL_REBORN_API_URL="http://127.0.0.1:$port/" BNL_REBORN_ACCESS_TOKEN=demo-token \
    "$demo/install/VelneZoLauncher" "$@"
