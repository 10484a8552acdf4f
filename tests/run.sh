#!/usr/bin/env bash
# Builds everything, starts the stand-in kho server, runs the tests under Xvfb with a fresh HOME.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build KhoDriver.slnx -nologo -v q
run=$(mktemp -d)
port=${KHO_PORT:-18765}
export KHO_SAMPLE_MACHINE=$PWD/stubs/windows/sample-machine
export PATH=$PWD/stubs/windows/pnputil/bin/Debug/net48:$PATH
export KHO_SERVER=http://127.0.0.1:$port KHO_TOKEN=$(cat stubs/kho-server/token.txt) KHO_SERVER_DATA=$run/server
php -d upload_max_filesize=64M -d post_max_size=64M \
  -S 127.0.0.1:$port -t stubs/kho-server > "$run/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
sleep 1
status=0
HOME=$run/home XDG_CONFIG_HOME=$run/home/.config xvfb-run -a mono \
  "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/KhoDriver.Tests/bin/Debug/net48/KhoDriver.Tests.dll -noappdomain -xml "$run/result.xml" || status=$?
python3 - "$run/result.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print("%s passed, %s failed" % (a.get('passed'), int(a.get('failed')) + int(a.get('errors'))))
PY
exit $status
