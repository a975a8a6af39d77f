#!/bin/bash
# Starts the program under the current X display with the stand-ins of stubs/: the amplifier on a
# pseudo-terminal (the serial-line shim preloaded) and the relay on 127.0.0.1 (port RELAY_PORT,
# 5080 by default). The program's settings folder lies in .run/ of this checkout, seeded with the
# amplifier's terminal as setting 0 and remote.json's "Server" pointing at the relay, so no user
# profile is touched. Closing the program ends both stand-ins.
set -euo pipefail
cd "$(dirname "$0")/.."
run="$PWD/.run"
port="${RELAY_PORT:-5080}"
mkdir -p "$run/home"
gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
dotnet build src/JalneNo.csproj -nologo -v q
dotnet build stubs/relay/Relay.csproj -c Release -nologo -v q
rm -f "$run/pty"
python3 stubs/amplifier.py "$run/pty" &
amplifier=$!
dotnet stubs/relay/bin/Release/net10.0/Relay.dll --urls "http://127.0.0.1:$port" >"$run/relay.log" 2>&1 &
relay=$!
trap 'kill $amplifier $relay' EXIT
while [ ! -s "$run/pty" ]; do sleep 0.1; done
# The settings folder is the one that AppSettings names under LocalApplicationData (XDG_DATA_HOME).
folder="$run/data/$(sed -n 's/.*Path.Combine(root, "\([^"]*\)".*/\1/p' src/AppSettings.cs)"
mkdir -p "$folder"
python3 - "$folder" "$(cat "$run/pty")" "http://127.0.0.1:$port/" <<'PY'
import json, os, sys
folder, pty, server = sys.argv[1:]
save, remote = os.path.join(folder, "save.txt"), os.path.join(folder, "remote.json")
# Positions a new file leaves empty take AppSettings' defaults when it is read.
lines = open(save).read().splitlines() if os.path.exists(save) else [""] * 18
lines[0] = pty
open(save, "w").write("\n".join(lines) + "\n")
options = json.load(open(remote, encoding="utf-8-sig")) if os.path.exists(remote) else {}
options["Server"] = server
json.dump(options, open(remote, "w"))
PY
XAUTHORITY="${XAUTHORITY:-$HOME/.Xauthority}" HOME="$run/home" XDG_DATA_HOME="$run/data" \
  LD_PRELOAD="$PWD/stubs/ptyshim.so" mono src/bin/Debug/net48/JalneNo.exe
