#!/usr/bin/env bash
# Sets up what is missing, builds the example and runs it on the 32-bit Mono.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh
dotnet build example/Example.csproj -nologo -v q -c Release
MONO_CFG_DIR=$PWD/.mono32/etc .mono32/usr/bin/mono-sgen example/bin/Release/net48/Example.exe
