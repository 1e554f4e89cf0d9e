#!/usr/bin/env bash
# Builds CaldeTra and runs its tests on Debian, as root: installs what is missing first.
set -euo pipefail
cd "$(dirname "$0")/.."

eksik=""
for paket in mono-devel xvfb xauth; do
    dpkg -s "$paket" >/dev/null 2>&1 || eksik="$eksik $paket"
done
if [ -n "$eksik" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $eksik
fi

xvfb-run -a dotnet test tests/CaldeTra.Tests
