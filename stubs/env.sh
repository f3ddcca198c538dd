# Sourced by the test and start commands: puts this Linux machine in Windows' place. Builds the
# SetupAPI stand-in (setupapi.c) into build/libsetupapi.so, puts the stand-ins for wusa, REG and
# shutdown (path/) first on PATH, lets Mono take backslashed paths, keeps Mono's registry in a scratch
# folder and starts Xvfb when there is no display.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
mkdir -p "$stubs/build"
gcc -shared -fPIC -o "$stubs/build/libsetupapi.so" "$stubs/setupapi.c" || return 1
export LD_LIBRARY_PATH="$stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$stubs/path:$PATH"
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$(mktemp -d)}"
if [ -z "$DISPLAY" ]; then
    Xvfb :99 >/dev/null 2>&1 &
    export DISPLAY=:99
    sleep 1
fi
