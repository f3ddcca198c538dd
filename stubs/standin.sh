#!/bin/sh
# Stand-in for Windows' programs (wusa, REG, shutdown, dpinst64.exe, dpinst.exe) and the FirmDrive
# daemon: records its own path and each of its arguments, after a |, in the log file $STUB_LOG, changes
# nothing, exits 0.
IFS='|'
echo "$0|$*" >> "${STUB_LOG:-/tmp/firmdrive-stand-ins.log}"
