#!/usr/bin/env bash
# Starts FUCntr with the stand-in tool (stubs/MfgTool) on the stand-in device, in a run folder:
# FUCntr.exe with its files, the stand-in as MfgTool.exe and, when the folder is new, sample
# firmware (random bytes). The device is the folder MFGTOOL_DEVICE names (default: <run>/device),
# connected while it exists. Needs an X display.
set -eu
run=$(realpath -m "${RUN_DIR:-/tmp/fucntr-run}")
cd "$(dirname "$0")/.."
new=$([ -d "$run" ] || echo yes)
dotnet build src -nologo -v q -o "$run" >/dev/null
dotnet build stubs/MfgTool -nologo -v q -o "$run" >/dev/null
cd "$run"
if [ -n "$new" ]; then
  printf '[profile]\nname=Device\n' > player.ini
  printf '<ucl><list name="Device"/></ucl>\n' > ucl.xml
  head -c 65536 /dev/urandom > uce_ivt.sb
  head -c 262144 /dev/urandom > ebootivt.sb
  head -c 3145728 /dev/urandom > NK.nb0
fi
MONO_IOMAP=all MFGTOOL_DEVICE=${MFGTOOL_DEVICE:-$run/device} exec mono FUCntr.exe
