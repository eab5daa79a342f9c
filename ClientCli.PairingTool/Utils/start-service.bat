#!/bin/sh
# Starts the PairingTool service (Service.dll in the install folder) in the background; its pid goes to Utils/service.pid.
cd "$(dirname "$0")/.." || exit 1
[ -f Utils/service.pid ] && kill -0 "$(cat Utils/service.pid)" 2>/dev/null && exit 0
nohup dotnet Service.dll SmartPhone > Utils/service.log 2>&1 &
echo $! > Utils/service.pid
