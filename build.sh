#!/usr/bin/env bash
# Compila os programas, os stand-ins (stubs/) e os testes, e roda os testes sob mono com Xvfb.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build BRINENO.sln -nologo -v q
export PATH="$PWD/out/stubs:$PATH" MONO_PATH="$PWD/out/stubs"
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" out/tests/BRINENO.Tests.dll
