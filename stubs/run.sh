#!/usr/bin/env bash
# Runs the command it is given with the stand-ins for Windows loaded (see README): builds them into
# stubs/out when missing (libuser32.so also when user32.c is newer), then sets LD_LIBRARY_PATH and
# LD_PRELOAD (libuser32.so for user32.dll and kernel32.dll) and MONO_PATH (the
# System.Windows.Forms.dll that reports mains power).
# With --temp-home first, HOME is a new temporary folder, so nothing touches the real profile;
# NuGet keeps using the real package folder.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
out=$stubs/out
mkdir -p "$out/mono"

if [ ! -f "$out/libuser32.so" ] || [ "$stubs/user32.c" -nt "$out/libuser32.so" ]; then
  gcc -shared -fPIC -O2 -Wall -o "$out/libuser32.so" "$stubs/user32.c" -lX11 -lXtst -lXss -lXRes -lpthread
fi
if [ ! -f "$out/mono/System.Windows.Forms.dll" ]; then
  dotnet run --project "$stubs/PowerStatus" -- \
    /usr/lib/mono/gac/System.Windows.Forms/4.0.0.0__b77a5c561934e089/System.Windows.Forms.dll \
    "$out/mono/System.Windows.Forms.dll"
fi

if [ "${1:-}" = --temp-home ]; then
  shift
  export NUGET_PACKAGES=${NUGET_PACKAGES:-$HOME/.nuget/packages}
  HOME=$(mktemp -d)
  export HOME
fi

export LD_LIBRARY_PATH=$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export LD_PRELOAD=$out/libuser32.so${LD_PRELOAD:+:$LD_PRELOAD}
export MONO_PATH=$out/mono${MONO_PATH:+:$MONO_PATH}
exec "$@"
