#!/bin/bash
# The start command: runs the post-install step on the product folder $1 as Windows Installer does once
# it has copied the files: the helper is built into $1/Helper, then Example.exe runs its installer class
# with /targetdir. SETUPAPI_DEVICES, windir, STUB_LOG and TMP may be set by the caller; each defaults to scratch.
set -e
product=$(cd "$1" && pwd)
root=$(cd "$(dirname "$0")/.." && pwd)
. "$root/stubs/env.sh"
export SETUPAPI_DEVICES="${SETUPAPI_DEVICES:-$(mktemp)}"
export windir="${windir:-$(mktemp -d)}"
mkdir -p "$windir/inf"
export STUB_LOG="${STUB_LOG:-$(mktemp)}"
export TMP="${TMP:-$(mktemp -d)}"
dotnet build -v q -nologo "$root/src" -o "$product/Helper"
dotnet build -v q -nologo "$root/example"
mono "$root/example/bin/Debug/net48/Example.exe" "$product/Helper/InstallerHelper.dll" "/targetdir=$product\\"
echo "devices ($SETUPAPI_DEVICES):"; cat "$SETUPAPI_DEVICES"
echo "stand-ins' log ($STUB_LOG):"; cat "$STUB_LOG"
echo "helper's log: $TMP/MsiInstallerHelperLog($(date +%Y%m%d)).txt"
