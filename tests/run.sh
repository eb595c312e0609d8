#!/usr/bin/env bash
# Builds the library and its tests, starts an OpenSSH server on 127.0.0.1 for them, runs the
# tests under Mono and ends with the line "N passed, N failed". Run as root: it creates the
# test user and starts sshd.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all

dotnet build tests/RaldaRix.Tests.csproj -c Release -v q -nologo

work=$(mktemp -d)
chmod 755 "$work"
stop() {
  [ -f "$work/sshd.pid" ] && kill "$(cat "$work/sshd.pid")" 2>/dev/null || true
  rm -rf "$work"
}
trap stop EXIT

# The test user, with a password and two authorized keys (RSA and Ed25519).
user=raldatest
password=RaldaRix-test-1
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$password" | chpasswd
ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f "$work/user_rsa"
ssh-keygen -q -t ed25519 -N '' -f "$work/user_ed25519"
cat "$work/user_rsa.pub" "$work/user_ed25519.pub" > "$work/authorized_keys"

# The server: its own host keys, config and pid file, on a free port.
for type in rsa ecdsa ed25519; do ssh-keygen -q -t $type -N '' -f "$work/host_$type"; done
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
cat > "$work/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $port
HostKey $work/host_rsa
HostKey $work/host_ecdsa
HostKey $work/host_ed25519
PidFile $work/sshd.pid
UsePAM yes
PasswordAuthentication yes
KbdInteractiveAuthentication yes
PubkeyAuthentication yes
AuthorizedKeysFile $work/authorized_keys
StrictModes no
AllowTcpForwarding yes
Subsystem sftp internal-sftp
Ciphers +aes128-cbc,aes256-cbc
CONF
mkdir -p /run/sshd
/usr/sbin/sshd -f "$work/sshd_config" -E "$work/sshd.log"

export RALDARIX_SSH_HOST=127.0.0.1 RALDARIX_SSH_PORT=$port RALDARIX_SSH_USER=$user \
  RALDARIX_SSH_PASSWORD=$password RALDARIX_SSH_KEY=$work/user_rsa \
  RALDARIX_SSH_ED25519_KEY=$work/user_ed25519

status=0
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
  tests/bin/Release/net48/RaldaRix.Tests.dll -parallel none -noshadow "$@" | tee "$work/out.txt" || status=$?
summary=$(grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$work/out.txt" | tail -1)
read -r total errors failed skipped <<<"$(echo "$summary" | grep -Eo '[0-9]+' | tr '\n' ' ')"
[ "$status" -ne 0 ] && [ -n "${RALDARIX_SHOW_SSHD_LOG:-}" ] && cat "$work/sshd.log"
echo "$((${total:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${failed:-0} + ${errors:-0})) failed"
[ -n "$summary" ] && exit $status || exit 1
