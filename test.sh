#!/usr/bin/env bash
# Installs what is missing (Debian packages as root; NuGet packages through restore), builds the
# stand-ins of stubs/ and the launcher, and runs the tests in Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
missing=()
for package in mono-complete libgdiplus xvfb xauth libx11-dev gcc make; do
  dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
fi
make -C stubs
export MONO_CONFIG="$PWD/stubs/build/mono-config"
xvfb-run -a -s "-screen 0 1920x1080x24" dotnet test tests/DrareNix.Tests "$@"
