#!/usr/bin/env bash
# Starts PelveRia here: builds it and the client setup's stand-in, serves a stand-in of the
# download server (https://downloads.example, which can't be had) on 127.0.0.1 with Python's
# http.server, runs PelveRia against it on $DISPLAY under Mono, and exits with its exit code.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/PelveRia.csproj -v q -nologo
dotnet build stubs/ValbetraClientSetup/ValbetraClientSetup.csproj -v q -nologo

served=$(mktemp -d)
cp stubs/ValbetraClientSetup/bin/Debug/net48/ValbetraClientSetup.exe "$served/"
truncate -s 2M "$served/ValbetraClientSetup.exe" # PelveRia refuses a download under 1 MiB
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
sha256=$(sha256sum "$served/ValbetraClientSetup.exe" | cut -d' ' -f1)
echo "{\"windows\":{\"sha256\":\"$sha256\",\"downloadUrl\":\"http://127.0.0.1:$port/ValbetraClientSetup.exe\"}}" > "$served/version-dev.json"

python3 -m http.server "$port" --bind 127.0.0.1 --directory "$served" >/dev/null 2>&1 &
server=$!
trap 'kill $server; rm -rf "$served"' EXIT
until python3 -c "import socket; socket.create_connection(('127.0.0.1', $port))" 2>/dev/null; do sleep 0.2; done

status=0
VALBETRA_DOWNLOAD_SERVER="http://127.0.0.1:$port" mono src/bin/Debug/net48/PelveRia.exe || status=$?
echo "PelveRia exited with code $status"
exit $status
