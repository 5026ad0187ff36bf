#!/usr/bin/env bash
# Builds the whole solution (library, App, hub stub, tests) and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build GarsaZo.sln -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# Tests never touch a real launcher folder: LocalApplicationData (XDG_DATA_HOME under Mono) is a temporary one.
data=$(mktemp -d)
trap 'rm -rf "$data"' EXIT
status=0
XDG_DATA_HOME="$data/share" MONO_IOMAP=all mono "$runner" tests/bin/Release/net48/GarsaZo.Tests.dll \
    -noshadow -xml "$data/results.xml" || status=$?
if [ -f "$data/results.xml" ]; then
    python3 - "$data/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print("%s passed, %s failed, %s skipped" % (a.get("passed"), a.get("failed"), a.get("skipped")))
PY
fi
exit $status
