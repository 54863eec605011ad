#!/usr/bin/env bash
# Builds the launcher and the tests, then runs every test under Mono (Xvfb for the window).
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/MivaFen.Tests -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/nunit.consolerunner/3.22.0/tools/nunit3-console.exe"
MONO_IOMAP=all xvfb-run -a mono "$runner" build/tests/MivaFen.Tests.dll --inprocess --noresult "$@" | tee build/test.log
sed -n 's/.*Test Count: [0-9]*, Passed: \([0-9]*\), Failed: \([0-9]*\).*/\1 passed, \2 failed/p' build/test.log
