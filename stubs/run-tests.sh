#!/usr/bin/env bash
# Builds the solution and runs the tests with the stand-in services (Azurite, the Sensor) running.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
"$root/stubs/start-services.sh"
trap '"$root/stubs/stop-services.sh" > /dev/null' EXIT
. "${ELRELIO_STATE:-${TMPDIR:-/tmp}/elrelio-sensor}/env.sh"
dotnet test "$root/Elrelio.Client.sln" --nologo
