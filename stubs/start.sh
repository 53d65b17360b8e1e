#!/usr/bin/env bash
# Starts the program with its stand-ins: Azurite and the Sensor stand-in in the background, then
# the start (the client as Unity's player would run it), reading commands on stdin. The services
# outlive the client, as the real Sensor does; stubs/stop-services.sh stops them.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
"$root/stubs/start-services.sh"
. "${ELRELIO_STATE:-${TMPDIR:-/tmp}/elrelio-sensor}/env.sh"
export PATH="$root/stubs/bin:$PATH"
dotnet run --project "$root/start" -v q
