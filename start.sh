#!/bin/sh
# Starts Lorletor's PC Care Suite under Mono in a sandbox folder, with the stand-ins of stubs/ in
# place: ./start.sh [mode switch and its arguments]. SANDBOX names the sandbox folder (default
# ./sandbox); the program's home, data, config and temp folders all live inside it, and its working
# directory is the sandbox's stand-in "Windows" folder. Without a DISPLAY it runs under Xvfb.
set -e
root=$(cd "$(dirname "$0")" && pwd)
app="$root/src/bin/Debug/net48"
if [ ! -f "$app/SmartUpdater.exe" ]; then
    dotnet build "$root/src/SmartUpdater.csproj" -nologo -v q >&2
fi
if [ -d "$root/stubs/WindowsUpdateAgent" ] && [ ! -f "$app/WindowsUpdateAgent.dll" ]; then
    dotnet build "$root/stubs/WindowsUpdateAgent" -nologo -v q -o "$app" >&2
fi
if [ -f "$root/stubs/shell32/shell32.c" ] && [ ! -f "$app/libShell32.so" ]; then
    gcc -shared -fPIC -o "$app/libShell32.so" "$root/stubs/shell32/shell32.c"
fi
box=$(mkdir -p "${SANDBOX:-$root/sandbox}" && cd "${SANDBOX:-$root/sandbox}" && pwd)
mkdir -p "$box/home/stand-ins" "$box/data" "$box/config" "$box/tmp" "$box/Windows"
for sample in "$root"/stubs/samples/*; do
    [ -e "$sample" ] && [ ! -e "$box/home/stand-ins/$(basename "$sample")" ] && cp "$sample" "$box/home/stand-ins/"
done
export HOME="$box/home" XDG_DATA_HOME="$box/data" XDG_CONFIG_HOME="$box/config"
export TMPDIR="$box/tmp" TEMP="$box/tmp" TMP="$box/tmp" PATH="$root/stubs:$PATH" MONO_IOMAP=all
cd "$box/Windows"
if [ -n "$DISPLAY" ]; then
    exec mono "$app/SmartUpdater.exe" "$@"
fi
exec xvfb-run -a -s "-screen 0 1600x1000x24" mono "$app/SmartUpdater.exe" "$@"
