#!/usr/bin/env bash
# Compila la solución y corre las pruebas con la consola de xunit bajo Mono (y Xvfb para las ventanas).
# Termina con la línea «N passed, N failed».
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build IxriZo.sln -c Release -v q -nologo -clp:NoSummary || exit 1
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.*/tools/net48/xunit.console.exe | tail -n 1)
out=$(mktemp)
xvfb-run -a mono "$runner" tests/IxriZo.Tests/bin/Release/net48/IxriZo.Tests.dll -noappdomain -xml "$out.xml" | tee "$out"
rc=${PIPESTATUS[0]}
total=$(grep -o 'total="[0-9]*"' "$out.xml" | head -1 | grep -o '[0-9]*')
failed=$(grep -o 'failed="[0-9]*"' "$out.xml" | head -1 | grep -o '[0-9]*')
skipped=$(grep -o 'skipped="[0-9]*"' "$out.xml" | head -1 | grep -o '[0-9]*')
echo "$(( ${total:-0} - ${failed:-0} - ${skipped:-0} )) passed, ${failed:-0} failed"
[ "$rc" -eq 0 ] && [ "${total:-0}" -gt 0 ]
