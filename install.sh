#!/usr/bin/env bash
# Installs the server stand-in's packages (stubs/server), then builds each edition into its own
# install folder, laid out as it installs on Windows:
#   install/AccessKey:   the service, ClientCli AccessKey with Utils/*.bat, the reader
#                        service stand-in (TagReader.dll), driver/ and cmd.exe (driver stand-in tools)
#   install/PairingTool: the service, ClientCli PairingTool with Utils/*.bat, driver/ and cmd.exe,
#                        and IxteVio (compiled only, never run here)
#   install/Driver:      the virtual HID driver stand-in (Driver.dll AccessKey|PairingTool)
set -euo pipefail
cd "$(dirname "$0")"
publish() { dotnet publish "$1" -c Release -o "install/$2" --nologo -v quiet; }
rm -rf install
(cd stubs/server && npm ci --silent)
for edition in AccessKey PairingTool; do
    publish Service/Service.csproj "$edition"
    mkdir -p "install/$edition/driver"
    cp -p stubs/driver-tools/* "install/$edition/driver/"
    mv "install/$edition/driver/cmd.exe" "install/$edition/"
done
publish ClientCli.AccessKey/ClientCli.AccessKey.csproj AccessKey
publish stubs/TagReader/TagReader.csproj AccessKey
publish ClientCli.PairingTool/ClientCli.PairingTool.csproj PairingTool
publish stubs/Driver/Driver.csproj Driver
# IxteVio beside the PairingTool service; the files that both have stay the service's builds.
publish IxteVio/IxteVio.csproj IxteVio
cp -rn install/IxteVio/. install/PairingTool/
rm -rf install/IxteVio
