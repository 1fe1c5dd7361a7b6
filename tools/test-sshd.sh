#!/usr/bin/env bash
# Starts Debian's OpenSSH server for tests and tries of the app: loopback only, a port of its own,
# a test user with a password and an authorized key. Prints the settings as export lines:
#   eval "$(bash tools/test-sshd.sh)"
# Needs root (it adds the user). Host, port and user can be set beforehand through the same
# variables; state lives in .sshd/ (not tracked).
set -euo pipefail
cd "$(dirname "$0")/.."
HOST="${BELVIVAN_SSH_HOST:-127.0.0.1}"
PORT="${BELVIVAN_SSH_PORT:-2222}"
USER_NAME="${BELVIVAN_SSH_USER:-belvitest}"
STATE="$PWD/.sshd"

if [ ! -x /usr/sbin/sshd ]; then
  (apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server) >&2
fi
mkdir -p "$STATE" /run/sshd
[ -f "$STATE/host_ed25519" ] || ssh-keygen -q -t ed25519 -N "" -f "$STATE/host_ed25519" >&2
[ -f "$STATE/client_ed25519" ] || ssh-keygen -q -t ed25519 -N "" -C "$USER_NAME" -f "$STATE/client_ed25519" >&2
[ -f "$STATE/password" ] || head -c 12 /dev/urandom | base64 | tr -d '/+=' > "$STATE/password"
PASSWORD="$(cat "$STATE/password")"

id "$USER_NAME" >/dev/null 2>&1 || useradd -m -s /bin/bash "$USER_NAME"
echo "$USER_NAME:$PASSWORD" | chpasswd
HOME_DIR="$(getent passwd "$USER_NAME" | cut -d: -f6)"
install -d -m 700 -o "$USER_NAME" "$HOME_DIR/.ssh"
install -m 600 -o "$USER_NAME" "$STATE/client_ed25519.pub" "$HOME_DIR/.ssh/authorized_keys"

cat > "$STATE/sshd_config" <<CFG
ListenAddress $HOST
Port $PORT
HostKey $STATE/host_ed25519
PidFile $STATE/sshd.pid
PasswordAuthentication yes
PubkeyAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $USER_NAME
Subsystem sftp internal-sftp
CFG

if [ -f "$STATE/sshd.pid" ] && kill -0 "$(cat "$STATE/sshd.pid")" 2>/dev/null; then
  kill "$(cat "$STATE/sshd.pid")"; sleep 0.5
fi
/usr/sbin/sshd -f "$STATE/sshd_config" -E "$STATE/sshd.log"
for _ in $(seq 50); do
  (exec 3<>"/dev/tcp/$HOST/$PORT") 2>/dev/null && break
  sleep 0.1
done
(exec 3<>"/dev/tcp/$HOST/$PORT") 2>/dev/null || { echo "sshd is not listening on $HOST:$PORT (see $STATE/sshd.log)" >&2; exit 1; }

echo "export BELVIVAN_SSH_HOST=$HOST"
echo "export BELVIVAN_SSH_PORT=$PORT"
echo "export BELVIVAN_SSH_USER=$USER_NAME"
echo "export BELVIVAN_SSH_PASSWORD=$PASSWORD"
echo "export BELVIVAN_SSH_KEY=$STATE/client_ed25519"
