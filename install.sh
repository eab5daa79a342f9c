#!/usr/bin/env bash
# Installs the server stand-in's packages (stubs/server), then builds each edition into its own
# install folder, laid out as it installs on Windows:
#   install/AccessKey:   the service (007), ClientCli AccessKey (001) with Utils/*.bat, the reader
#                        service stand-in (TagReader.dll), driver/ and cmd.exe (driver stand-in tools)
#   install/PairingTool: the service (007), ClientCli PairingTool (003) with Utils/*.bat, driver/ and cmd.exe,
#                        and IxteVio (010; compiled only, never run here)
#   install/Driver:      the virtual HID driver stand-in (Driver.dll AccessKey|PairingTool)
set -euo pipefail
cd "$(dirname "$0")"
publish() { dotnet publish "$1" -c Release -o "install/$2" --nologo -v quiet; }
rm -rf install
(cd stubs/server && npm ci --silent)
for edition in AccessKey PairingTool; do
    publish 007_Service/007_Service.csproj "$edition"
    mkdir -p "install/$edition/driver"
    cp -p stubs/driver-tools/* "install/$edition/driver/"
    mv "install/$edition/driver/cmd.exe" "install/$edition/"
done
publish 001_ClientCli/001_ClientCli.csproj AccessKey
publish stubs/TagReader/TagReader.csproj AccessKey
publish 003_ClientCli/003_ClientCli.csproj PairingTool
publish stubs/Driver/Driver.csproj Driver
# IxteVio beside the PairingTool service; the files that both have stay the service's builds.
publish 010_IxteVio/010_IxteVio.csproj IxteVio
cp -rn install/IxteVio/. install/PairingTool/
rm -rf install/IxteVio
