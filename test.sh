#!/bin/sh
# Builds the program, its stand-ins and the tests, then runs the tests with the xunit console
# runner under Mono and Xvfb, in a fresh sandbox folder (removed afterwards).
set -e
root=$(cd "$(dirname "$0")" && pwd)
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
app="$root/src/bin/Debug/net48"
dotnet build "$root/tests/SmartUpdater.Tests" -nologo -v q
dotnet build "$root/stubs/WindowsUpdateAgent" -nologo -v q -o "$app"
gcc -shared -fPIC -o "$app/libShell32.so" "$root/stubs/shell32/shell32.c"
box=$(mktemp -d)
trap 'rm -rf "$box"' EXIT
mkdir -p "$box/home" "$box/data" "$box/config" "$box/tmp" "$box/Windows" "$box/boxes"
export HOME="$box/home" XDG_DATA_HOME="$box/data" XDG_CONFIG_HOME="$box/config" SANDBOXES="$box/boxes"
export TMPDIR="$box/tmp" TEMP="$box/tmp" TMP="$box/tmp" PATH="$root/stubs:$PATH" MONO_IOMAP=all
cd "$box/Windows"
xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner" "$root/tests/SmartUpdater.Tests/bin/Debug/net48/SmartUpdater.Tests.dll" -noshadow "$@"
