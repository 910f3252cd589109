#!/usr/bin/env bash
# Sets up what is missing, builds the module and its tests, and runs them on the 32-bit Mono.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh
dotnet build tests/Module1.Tests.csproj -nologo -v q -c Release
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
MONO_CFG_DIR=$PWD/.mono32/etc .mono32/usr/bin/mono-sgen "$runner" tests/bin/Release/net48/Module1.Tests.dll -noappdomain "$@"
