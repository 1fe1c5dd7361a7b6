#!/usr/bin/env bash
# The README's test command: installs and starts what the tests need (Debian's OpenSSH server and
# PuTTY tools), builds, and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
need=()
[ -x /usr/sbin/sshd ] || need+=(openssh-server)
command -v puttygen >/dev/null || need+=(putty-tools)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"
fi
eval "$(bash tools/test-sshd.sh)"
dotnet test BelviVan.sln
