#!/usr/bin/env bash
# Installs what the build and the tests need (as root, from Debian's packages), builds everything,
# runs the tests on an Xvfb display against the hub stand-in, and stops what it started.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-complete libgdiplus xvfb xdotool gcc libc6-dev libx11-dev libxss-dev openssl curl ca-certificates"
dpkg -s $packages >/dev/null 2>&1 || { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $packages; }
dotnet build TeldeRel.slnx
gcc -shared -fPIC -O2 -o stubs/user32/libuser32.so stubs/user32/user32.c -lX11 -lXss
Xvfb :97 -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
xvfb=$!
trap 'stubs/hub/hub.sh stop; kill $xvfb' EXIT
stubs/hub/hub.sh start
DISPLAY=:97 LD_LIBRARY_PATH="$PWD/stubs/user32" dotnet test --no-build tests/TeldeRel.Tests.csproj
