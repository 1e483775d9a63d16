#!/bin/sh
# Builds the Win32 stand-in into out/: libuser32.so and libkernel32.so.
# Run with LD_LIBRARY_PATH=<this dir>/out (user32.dll) and LD_PRELOAD=<this dir>/out/libkernel32.so
# (Mono maps kernel32.dll to the process itself, see win32.c).
set -e
cd "$(dirname "$0")"
mkdir -p out
CFLAGS="-shared -fPIC -O2 -Wall -Wextra -fvisibility=hidden -pthread"
gcc $CFLAGS -o out/libuser32.so win32.c
gcc $CFLAGS -DSTUB_KERNEL32 -o out/libkernel32.so win32.c
