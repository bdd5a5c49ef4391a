#!/usr/bin/env bash
# Builds everything (the native Windows DLL stand-in and the solution) and runs all tests
# under Mono, with the stand-in loaded as PROJECT.md describes. Needs an X display
# (run it through `xvfb-run -a`).
set -euo pipefail
cd "$(dirname "$0")"
make -s -C stubs/win32
export MONO_IOMAP=all
export LD_LIBRARY_PATH="$PWD/stubs/win32/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export LD_PRELOAD="$PWD/stubs/win32/build/libwin32stub.so"
dotnet build DataLoggingSuite.sln
dotnet test DataLoggingSuite.sln --no-build "$@"
