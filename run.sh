#!/usr/bin/env bash
# bash run.sh build          builds the add-in, the stand-ins and the tests
# bash run.sh test [args]    builds, then runs the tests under Mono and Xvfb (args go to the xunit runner)
# bash run.sh start [deck]   builds, then starts the stand-in PowerPoint with the add-in on a deck
set -u
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
export LD_LIBRARY_PATH="$PWD/stubs/win32/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# Mono maps kernel32.dll to the process itself, so the stand-in's kernel32 is preloaded into it.
export LD_PRELOAD="$PWD/stubs/win32/out/libkernel32.so${LD_PRELOAD:+:$LD_PRELOAD}"

build() {
  bash stubs/win32/build.sh || return 1
  dotnet build ObdeTor.sln -nologo -v q -clp:ErrorsOnly || return 1
}

display() {   # runs the command on the display there is, else under xvfb-run
  if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1280x1024x24" "$@"; fi
}

case "${1:-test}" in
  build) build ;;
  test)
    build || exit 1
    runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
    home=$(mktemp -d)   # the per-user registry, log and temp files of the run start empty
    mkdir -p "$home/tmp"
    out=$(mktemp)
    HOME="$home" XDG_CONFIG_HOME="$home/.config" TMPDIR="$home/tmp" display mono "$runner" \
      tests/ObdeTor.Addin.Tests/bin/Debug/net48/ObdeTor.Addin.Tests.dll -noshadow -parallel none -nologo -xml "$out" "${@:2}" 2>&1
    code=$?
    total=$(grep -o 'total="[0-9]*"' "$out" | head -1 | tr -dc 0-9)
    failed=$(grep -o 'failed="[0-9]*"' "$out" | head -1 | tr -dc 0-9)
    skipped=$(grep -o 'skipped="[0-9]*"' "$out" | head -1 | tr -dc 0-9)
    rm -rf "$home" "$out"
    [ -n "$total" ] || { echo "0 passed, 1 failed"; exit 1; }
    echo "$((total - failed - skipped)) passed, $failed failed"
    [ "$code" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$total" -gt 0 ]
    ;;
  start)
    build || exit 1
    display mono stubs/PowerPoint/bin/Debug/net48/PowerPoint.exe "${2:-example-deck.json}"
    ;;
  *) echo "usage: bash run.sh build|test|start [deck.json]"; exit 2 ;;
esac
