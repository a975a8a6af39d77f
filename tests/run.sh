#!/bin/bash
# Builds the program, the stand-ins of stubs/ and the tests, then runs every test under Mono on an
# Xvfb display of its own, with the serial-line shim preloaded. HOME and XDG_DATA_HOME point at a
# temporary folder, so no user profile is touched.
set -euo pipefail
cd "$(dirname "$0")/.."
packages="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
dotnet build stubs/relay/Relay.csproj -c Release -nologo -v q
dotnet build tests/JalneNo.Tests.csproj -nologo -v q
profile="$(mktemp -d)"
# Xvfb picks a free display itself and writes its number once it accepts clients.
Xvfb -displayfd 3 -screen 0 1280x800x24 -nolisten tcp 3>"$profile/display" 2>/dev/null &
xvfb=$!
trap 'kill $xvfb; wait $xvfb; rm -rf "$profile"' EXIT
while [ ! -s "$profile/display" ]; do sleep 0.1; done
DISPLAY=":$(cat "$profile/display")" HOME="$profile" XDG_DATA_HOME="$profile/data" LD_PRELOAD="$PWD/stubs/ptyshim.so" \
  mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/JalneNo.Tests.dll -parallel none "$@"
