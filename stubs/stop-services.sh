#!/usr/bin/env bash
# Stops what stubs/start-services.sh started (by the pids it recorded in $ELRELIO_STATE).
state="${ELRELIO_STATE:-${TMPDIR:-/tmp}/elrelio-sensor}"
for name in sensor azurite; do
    pid_file="$state/$name.pid"
    [ -f "$pid_file" ] || continue
    pid="$(cat "$pid_file")"
    if kill "$pid" 2> /dev/null; then
        for _ in $(seq 50); do kill -0 "$pid" 2> /dev/null || break; sleep 0.1; done
        echo "stopped $name ($pid)"
    fi
    rm -f "$pid_file"
done
