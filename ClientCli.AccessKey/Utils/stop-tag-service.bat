#!/bin/sh
# Stops the reader service that start-tag-service.bat started and waits until it has exited.
cd "$(dirname "$0")" || exit 1
[ -f tag-service.pid ] || exit 0
pid=$(cat tag-service.pid)
kill "$pid" 2>/dev/null
while ps -o stat= -p "$pid" | grep -qv Z; do sleep 0.1; done
rm -f tag-service.pid
