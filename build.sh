#!/usr/bin/env bash
# Builds everything and lays out the agent folder out/agent (README); "bash build.sh test" also
# builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

for project in AppVolumes/AppVolumes.csproj stubs/svservice/svservice.csproj stubs/pshost/pshost.csproj; do
  dotnet build -nologo -v q -c Release "$project"
done

agent=out/agent
module=$agent/psmodules/AppVolumes.Direct.PowerShell
rm -rf "$agent"
mkdir -p "$module"
cp AppVolumes/bin/Release/net48/{AppVolumes.exe,AppVolumes.exe.config,System.Management.Automation.dll} "$agent"/
cp stubs/svservice/bin/Release/net48/svservice.exe stubs/pshost/bin/Release/net48/pshost.exe "$agent"/
cp AppVolumes.Direct.PowerShell/bin/Release/net48/AppVolumes.Direct.PowerShell.{dll,dll.config} "$module"/
gcc -shared -fPIC -O2 -Wall -o "$agent/libwin32.so" stubs/win32/win32.c

if [ "${1:-}" = test ]; then
  dotnet build -nologo -v q -c Release tests/AppVolumes.Tests/AppVolumes.Tests.csproj
  packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
  mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/AppVolumes.Tests/bin/Release/net48/AppVolumes.Tests.dll -noshadow
fi
