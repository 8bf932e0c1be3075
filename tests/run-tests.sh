#!/usr/bin/env bash
# Builds the solution and runs its tests under Mono, installing what they need first.
set -euo pipefail
cd "$(dirname "$0")/.."

packages="mono-complete"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi

dotnet test LORRERIX.sln
