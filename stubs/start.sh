#!/usr/bin/env bash
# Starts SetConnection under Mono with this folder's stand-ins in place of Windows and the USB
# cradles: builds the kernel32/setupapi stand-in and the program, then runs the program with the
# stand-in preloaded, listing the devices of USB_DEVICES (this folder's devices.txt unless set).
set -e
here="$(cd "$(dirname "$0")" && pwd)"
make -s -C "$here"
dotnet build -nologo -v q "$here/../src/SetConnection/SetConnection.csproj"
export USB_DEVICES="${USB_DEVICES:-$here/devices.txt}"
LD_PRELOAD="$here/libsetupapi.so" exec mono "$here/../src/SetConnection/bin/Debug/net48/SetConnection.exe"
