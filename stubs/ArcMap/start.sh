#!/bin/bash
# Starts the host stand-in (ArcMap, which can't be had here) with the sample map and the add-in:
# builds the solution, sets up the VelvoNix service stand-in with the user demo (password demo),
# registers the loader from the install folder and opens the sample map. Run as root. Uses
# $DISPLAY, or a virtual X server when there is none.
set -e
cd "$(dirname "$0")/../.."
dotnet build PublishToVelvoNix.slnx
bash stubs/VelvoNixServer/setup.sh demo:demo
export MONO_IOMAP=all
mono install/ArcMap.exe register install/PublishToVelvoNixAddInLoader.dll
if [ -n "$DISPLAY" ]; then
    exec mono install/ArcMap.exe stubs/ArcMap/sample/sample.json
fi
exec xvfb-run -a mono install/ArcMap.exe stubs/ArcMap/sample/sample.json
