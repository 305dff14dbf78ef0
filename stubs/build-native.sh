#!/bin/sh
# Builds the Linux stand-ins for Windows' cfapi.dll and advapi32.dll into stubs/native/bin, named so
# that .NET's DllImport finds them there through LD_LIBRARY_PATH.
set -e
cd "$(dirname "$0")/native"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/cfapi.dll.so cfapi.c -lpthread
gcc -shared -fPIC -O2 -Wall -o bin/advapi32.dll.so advapi32.c
