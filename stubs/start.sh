#!/bin/bash
# The launcher's start command here: builds what is not built (the launcher with libuser32.so, the
# stand-in game), publishes the stand-in game as build 1 unless a release folder is given, serves
# the release with the stand-in update service, and starts the launcher under Mono with stubs/ on
# PATH for the Explorer stand-in. Closing the launcher stops the server.
# Usage: bash stubs/start.sh [RELEASE_FOLDER]
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
dotnet build "$stubs/../src" -nologo -v q
if [ ! -f "$stubs/bin/game/Cydanor.exe" ]; then
  mkdir -p "$stubs/bin/game/Data"
  mcs -out:"$stubs/bin/game/Cydanor.exe" "$stubs/game/Cydanor.cs"
  printf 'Stand-in game data\n' > "$stubs/bin/game/Data/tides.txt"
fi
release=${1:-$stubs/bin/release}
[ -f "$release/latest.json" ] || python3 "$stubs/update-service/publish.py" "$stubs/bin/game" 1 "Stand-in" "$release"
cert-sync --user "$stubs/update-service/tls-cert.pem" > /dev/null
python3 "$stubs/update-service/serve.py" "$release" &
server=$!
trap 'kill $server' EXIT
PATH="$stubs:$PATH" mono "$stubs/../src/bin/Debug/net48/GarreLin.exe"
