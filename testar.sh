#!/usr/bin/env bash
# Compila tudo (programa, stand-ins e testes) e roda os testes sob Mono.
# Termina com a linha "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"

dotnet build EmissorNFe.slnx -nologo -v q || exit 1

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
resultado=$(mktemp)
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/EmissorNFe.Tests.dll -noshadow -xml "$resultado"
codigo=$?

passaram=$(grep -o 'passed="[0-9]*"' "$resultado" | head -1 | tr -dc 0-9)
falharam=$(grep -o 'failed="[0-9]*"' "$resultado" | head -1 | tr -dc 0-9)
echo "${passaram:-0} passed, ${falharam:-0} failed"
[ "$codigo" -eq 0 ] && [ "${falharam:-1}" -eq 0 ] && [ "${passaram:-0}" -gt 0 ]
