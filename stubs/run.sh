#!/usr/bin/env bash
# Starts TMount.exe against the stand-ins in stubs/: the mount on 127.0.0.1:8080, the firmware
# server on 127.0.0.1:8000 (FirmwareUrl points TMount at it) and one Bluetooth LE device,
# "TMount-BLE", that reaches the same mount. Stops the stand-ins when TMount exits.
set -eu
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/TMount.slnx" -v q -nologo
bin="$root/TMount/bin/Debug/net48"
mono "$root/stubs/MountSimulator/bin/Debug/net48/MountSimulator.exe" 127.0.0.1 8080 &
sim=$!
python3 -m http.server 8000 --bind 127.0.0.1 --directory "$root/stubs" >/dev/null 2>&1 &
web=$!
trap 'kill $sim $web 2>/dev/null' EXIT
sed -i 's#<value>[^<]*</value>#<value>http://127.0.0.1:8000/firmware/mount/SH20/</value>#' "$bin/TMount.exe.config"
TMOUNT_BLE_DEVICES="TMount-BLE=127.0.0.1:8080" mono "$bin/TMount.exe"
