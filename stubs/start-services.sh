#!/usr/bin/env bash
# Starts the stand-in services in the background: Azurite (blob storage, npm) and the Sensor stand-in
# (stubs/Sensor), then waits until both answer. Their state, logs and pids live in $ELRELIO_STATE.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
state="${ELRELIO_STATE:-${TMPDIR:-/tmp}/elrelio-sensor}"
pipe_name="${ELRELIO_PIPE_NAME:-elrelio}"

"$root/stubs/stop-services.sh" > /dev/null
mkdir -p "$state"
if [ ! -x "$root/node_modules/.bin/azurite-blob" ] || [ ! -d "$root/node_modules/@ffmpeg-installer/ffmpeg" ]; then
    (cd "$root" && npm install --no-audit --no-fund --loglevel=error)
fi
dotnet build "$root/stubs/Sensor/Sensor.csproj" -c Release -v q --nologo > "$state/build.log" || { cat "$state/build.log"; exit 1; }

rm -rf "$state/azurite"
"$root/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --location "$state/azurite" \
    --loose --skipApiVersionCheck > "$state/azurite.log" 2>&1 &
echo $! > "$state/azurite.pid"

# The Sensor reads its console commands from this FIFO; opened read-write, it never sees end of input.
rm -f "$state/sensor.in"
mkfifo "$state/sensor.in"
ELRELIO_STATE="$state" ELRELIO_PIPE_NAME="$pipe_name" \
    dotnet "$root/stubs/Sensor/bin/Release/net10.0/Elrelio.Sensor.dll" <> "$state/sensor.in" > "$state/sensor.log" 2>&1 &
echo $! > "$state/sensor.pid"

answers() { (exec 3<> "/dev/tcp/127.0.0.1/$1") 2> /dev/null; }
for _ in $(seq 120); do
    if answers 10000 && answers 59776 && grep -q "container .* ready" "$state/sensor.log"; then
        cat > "$state/env.sh" <<ENV
export ELRELIO_STATE="$state"
export ELRELIO_PIPE_NAME="$pipe_name"
export SSL_CERT_DIR="$state/trust:/etc/ssl/certs"
ENV
        echo "Azurite on http://127.0.0.1:10000 (log $state/azurite.log)"
        echo "Sensor stand-in on https://localhost:59776 (log $state/sensor.log)"
        echo "Sensor commands:  echo help > $state/sensor.in"
        echo "Client and tests need (trust for the Sensor's certificate, pipe name):  . $state/env.sh"
        echo "Stop both:        $root/stubs/stop-services.sh"
        exit 0
    fi
    for name in azurite sensor; do
        if ! kill -0 "$(cat "$state/$name.pid")" 2> /dev/null; then
            echo "$name exited:"; tail -20 "$state/$name.log"; "$root/stubs/stop-services.sh"; exit 1
        fi
    done
    sleep 0.5
done
echo "Azurite or the Sensor stand-in did not answer within 60 s"; "$root/stubs/stop-services.sh"; exit 1
