#!/usr/bin/env bash
# Starts one edition from its install folder (./install.sh first) with its stand-ins: the vendor
# server on 127.0.0.1:8443, for AccessKey the reader with the card $ACCESSKEY_CARD (default card-1),
# and the service, pointed at the server with dev-mode. Then it runs the driver stand-in in the
# foreground; leaving it (Ctrl-D) stops them all.   Usage: ./start.sh AccessKey|PairingTool
set -euo pipefail
cd "$(dirname "$0")"
edition=${1:-AccessKey}
export DALDABEX_PING_DESTINATION=127.0.0.1
node stubs/server/server.js 8443 install/server.json > install/server.log 2>&1 &
server=$!
cd "install/$edition"
trap './ClientCli stop > /dev/null; [ "$edition" = PairingTool ] || ./ClientCli stop -r > /dev/null; kill $server' EXIT
if [ "$edition" = AccessKey ]; then
    ACCESSKEY_CARD=${ACCESSKEY_CARD:-card-1} ./ClientCli start -r
fi
./ClientCli start
until ./ClientCli status | grep -q "Service is running"; do sleep 1; done
./ClientCli dev-mode -a http://127.0.0.1:8443/v2 -o auto
dotnet ../Driver/Driver.dll "$edition"
