#!/usr/bin/env bash
# Starts the Graph stand-in (stubs/MsGraph) and LiamTestTeams against it, under the current display
# or under Xvfb when there is none. Log on with the stand-in's tenant, app id and secret (README).
set -euo pipefail
cd "$(dirname "$0")/.."
out=${LIAM_OUT:-/tmp/LiamTestTeams}
port=${MSGRAPH_PORT:-5080}
dotnet build stubs/MsGraph -nologo -v q -o "$out/MsGraph"
dotnet build LiamTestTeams -nologo -v q -o "$out"
mono "$out/MsGraph/MsGraph.exe" "$port" & graph=$!
trap 'kill $graph' EXIT
export MSGRAPH_URL=http://127.0.0.1:$port/ MSGRAPH_LOGIN_URL=http://127.0.0.1:$port/
if [ -n "${DISPLAY:-}" ]; then mono "$out/LiamTestTeams.exe"; else xvfb-run -a -s "-screen 0 1024x768x24" mono "$out/LiamTestTeams.exe"; fi
