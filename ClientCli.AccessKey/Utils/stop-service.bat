#!/bin/sh
# Stops the service that start-service.bat started and waits until it has exited.
cd "$(dirname "$0")" || exit 1
[ -f service.pid ] || exit 0
pid=$(cat service.pid)
kill "$pid" 2>/dev/null
while ps -o stat= -p "$pid" | grep -qv Z; do sleep 0.1; done
rm -f service.pid
