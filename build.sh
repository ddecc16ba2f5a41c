#!/usr/bin/env bash
# Builds the program, its tests and the cloud stand-in they start, then runs the tests under mono and Xvfb with a fresh, empty $HOME.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Tests/Tests.csproj -nologo -v q
dotnet build stubs/Cloud/Cloud.csproj -nologo -v q
runner=$(ls ~/.nuget/packages/nunit.consolerunner/3.22.0/tools/nunit3-console.exe)
HOME=$(mktemp -d) MONO_IOMAP=all xvfb-run -a mono "$runner" Tests/bin/Debug/net48/Tests.dll --noresult --labels=Off --inprocess
