#!/usr/bin/env bash
# Builds the library and serves example/ with nginx and fastcgi-mono-server4 on 127.0.0.1, beside the
# logging API stand-in. Runs until stopped (Ctrl-C). REPORTS names the record file (default .run/reports.log).
set -euo pipefail
cd "$(dirname "$0")/.."

packages=(mono-complete mono-fastcgi-server4 nginx python3)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

dotnet build src/FrameWork.csproj -o example/bin
mv example/bin/Config.ini example/Config.ini
mkdir -p .run
reports=$(realpath -m "${REPORTS:-.run/reports.log}")

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
python3 stubs/log_api.py --config example/Config.ini --record "$reports" & pids+=($!)
fastcgi-mono-server4 /applications=/:"$PWD/example/" /socket=tcp:127.0.0.1:9090 & pids+=($!)
nginx -p "$PWD/" -c "$PWD/example/nginx.conf" & pids+=($!)

echo "Site: http://127.0.0.1:8090/    reports recorded in: $reports"
wait
