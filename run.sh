#!/usr/bin/env bash
# Builds FleetViewClient and starts it in run/ with the stand-ins from stubs/:
# the FMS server (stubs/FMSServer), the IOServer state (stubs/IOServer) and the MegaGuard PC's files (stubs/MegaGuardPC).
# FMS_PORT (8080), UPDATE_VERSION and UPDATE_PACKAGE are handed to the FMS server stand-in.
set -euo pipefail
cd "$(dirname "$0")"
FMS_PORT=${FMS_PORT:-8080}

dotnet build src/FleetViewClient.csproj -nologo -v q
mkdir -p run
cp -r src/bin/Debug/net48/. run/
[ -f run/MGPC01.ioserver.json ] || cp stubs/IOServer/ioserver.json run/MGPC01.ioserver.json
cp stubs/MegaGuardPC/VERSIONS.CSV 'run/D:\Software\System\BIN\VERSIONS.CSV'
python3 stubs/MegaGuardPC/make_config_mdb.py stubs/MegaGuardPC/config_rows.json 'run/D:\Software\System\Setup\Config.mdb'
bash stubs/MegaGuardPC/register_odbc.sh

python3 stubs/FMSServer/fms_server.py --port "$FMS_PORT" --requests run/fms-requests.jsonl \
    --update-version "${UPDATE_VERSION:-0.0.0.0}" ${UPDATE_PACKAGE:+--update-package "$UPDATE_PACKAGE"} &
SERVER=$!
trap 'kill $SERVER 2>/dev/null' EXIT
python3 - "$FMS_PORT" <<'PY'
import json, sys
url = 'http://127.0.0.1:%s/' % sys.argv[1]
with open('run/FMSLibSetting.json') as f: setting = json.load(f)
setting['ServerAddress'] = url
with open('run/FMSLibSetting.json', 'w') as f: json.dump(setting, f, indent=2)
with open('run/json/fms.json') as f: config = json.load(f)
config['UpdateUrl'] = url + 'api/v1.3/log/checkClientUpdate'
with open('run/json/fms.json', 'w') as f: json.dump(config, f, indent=2)
PY

cd run
if [ -n "${DISPLAY:-}" ]; then mono FleetViewClient.exe; else xvfb-run -a mono FleetViewClient.exe; fi
