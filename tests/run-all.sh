#!/usr/bin/env bash
# Builds the whole solution and runs every test: the net10.0 test projects with dotnet test, and the
# Control Center's net48 test under Mono with Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build PrivedorGuard.sln
dotnet test PrivedorGuard.sln --no-build
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# -ac: the throwaway display takes clients without an auth cookie; -e shows what Xvfb and xauth report.
timeout 300 xvfb-run -a -e /dev/stderr -s "-ac -screen 0 1280x1024x24" mono "$runner" tests/Privedor.Guard.ControlCenter.Tests/bin/Debug/net48/Privedor.Guard.ControlCenter.Tests.dll
