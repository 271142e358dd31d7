#!/usr/bin/env bash
# The one test command: installs what is missing (Debian packages, NuGet restore), builds the
# whole solution, starts the stand-ins the tests need and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"

packages="mono-complete xvfb libgdiplus samba gcc"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
fi

# stubs/mpr: the native stand-in that LiamNtfs maps mpr.dll (share connection) to.
mkdir -p stubs/mpr/bin && gcc -shared -fPIC -O2 -o stubs/mpr/bin/libmpr.so stubs/mpr/mpr.c

dotnet build Liam.sln -nologo -v q

# stubs/samba: the Samba AD DC (test domain of stubs/samba/settings.sh) the directory tests use.
# The Windows Forms tests need a display: Xvfb when there is none.
xvfb=""
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :97 -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 & xvfb=$!
  export DISPLAY=:97
fi
trap 'stubs/samba/stop.sh; [ -z "$xvfb" ] || kill "$xvfb"' EXIT
stubs/samba/start.sh
stubs/System.Management.Automation/prepare-schema.sh
. stubs/samba/settings.sh

out=$(mktemp)
set +e
dotnet test tests/Liam.Tests/Liam.Tests.csproj --no-build -nologo 2>&1 | tee "$out"
status=${PIPESTATUS[0]}
set -e
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/Tests: \2 passed, \1 failed, \3 skipped/p' "$out" | tail -n 1
rm -f "$out"
exit "$status"
