#!/usr/bin/env bash
# Prepares a game folder for the script host and starts it there: run.sh <game folder> [file for scripts/ ...]
# The game folder gets Mono's binary as GTA5, the host, ScriptHookVDotNet3.dll and the sensor plug-in GtaDroneSensors.asi; the files given, libuser32.so, libxinput1_4.so and libkernel32.so go to scripts/.
# libkernel32.so is preloaded: Mono maps kernel32.dll to the process itself.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
game=$(mkdir -p "$1" && cd "$1" && pwd)
shift
mkdir -p "$game/scripts"
for f in "$@"; do cp "$f" "$game/scripts/"; done
cp -L "$(command -v mono)" "$game/GTA5"
cp "$here/bin/${CONFIGURATION:-Debug}/net48/ScriptHost.exe" "$here/bin/${CONFIGURATION:-Debug}/net48/ScriptHookVDotNet3.dll" "$game/"
gcc -shared -fPIC -o "$game/scripts/libuser32.so" "$here/../user32/user32.c"
gcc -shared -fPIC -o "$game/scripts/libxinput1_4.so" "$here/../xinput1_4/xinput1_4.c"
gcc -shared -fPIC -o "$game/scripts/libkernel32.so" "$here/../kernel32/kernel32.c" -ldl
gcc -shared -fPIC -o "$game/GtaDroneSensors.asi" "$here/../GtaDroneSensors/GtaDroneSensors.c"
cd "$game"
LD_LIBRARY_PATH="$game/scripts" LD_PRELOAD="$game/scripts/libkernel32.so" exec ./GTA5 ScriptHost.exe
