#!/bin/sh
# Starts the Accesskey reader service stand-in (stubs/TagReader) in the background, with the card
# $ACCESSKEY_CARD placed (none when unset); its pid goes to Utils/tag-service.pid. READER is its path
# relative to the install folder.
READER=TagReader.dll
cd "$(dirname "$0")/.." || exit 1
[ -f Utils/tag-service.pid ] && kill -0 "$(cat Utils/tag-service.pid)" 2>/dev/null && exit 0
nohup dotnet "$READER" 8340 ${ACCESSKEY_CARD:+--card "$ACCESSKEY_CARD"} > Utils/tag-service.log 2>&1 &
echo $! > Utils/tag-service.pid
