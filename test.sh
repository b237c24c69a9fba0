#!/usr/bin/env bash
# Installs what the build and the tests need, builds, and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

packages=(mono-complete)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

dotnet test tests/FrameWork.Tests.csproj
