#!/usr/bin/env bash
# The README's test command: installs and starts what the tests need (Debian's OpenSSH server and
# PuTTY tools), builds, and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
# test-sshd.sh installs the server itself.
if ! command -v puttygen >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq putty-tools
fi
eval "$(bash tools/test-sshd.sh)"
dotnet test BelviVan.sln
