#!/usr/bin/env bash
# Installs what the program, its stand-ins and tests need, and builds the stand-ins into
# stubs/build. Safe to run again.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
packages=(cabextract gcab osslsigncode openssl gcc pkg-config libmsi-dev libglib2.0-dev msitools wixl mono-complete libgdiplus xvfb xauth php-cli libssl-dev)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ "${#missing[@]}" -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
mkdir -p "$here/build/lib" "$here/build/bin"
gcc -shared -fPIC -O2 -o "$here/build/lib/msi.dll" "$here/msi/msi.c" $(pkg-config --cflags --libs libmsi-1.0)
gcc -shared -fPIC -O2 -o "$here/build/lib/wintrust.dll" "$here/wintrust/wintrust.c" -lcrypto
[ -x "$here/build/pwsh/pwsh" ] || dotnet tool install --tool-path "$here/build/pwsh" PowerShell --version 7.6.10 >/dev/null
