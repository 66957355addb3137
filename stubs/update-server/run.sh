#!/usr/bin/env bash
# Stand-in run of the launcher on this machine, as root: builds both programs and the stand-in
# update host, writes base.feed for the built LaserCore.exe, points updates.example at
# 127.0.0.1, trusts the stand-in's certificate, serves ROOT and runs ClassLaser.exe under Mono.
# ROOT (default: update-root in the repo) is where `publish` puts newer cores.
set -euo pipefail
cd "$(dirname "$0")/../.."
ROOT=${ROOT:-$PWD/update-root}
install=ClassLaser/bin/Debug/net48
server="dotnet stubs/update-server/bin/Debug/net10.0/UpdateServer.dll"
dotnet build ClassLaser >/dev/null
dotnet build stubs/update-server >/dev/null
mkdir -p "$ROOT"
$server feed 1.0.0 "$install/LaserCore.exe" "$install/base.feed"
grep -q ' updates.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
rm -f updates.example.crt
$server serve "$ROOT" & pid=$!
trap 'sleep 1; kill $pid' EXIT
for _ in $(seq 100); do [ -s updates.example.crt ] && break; sleep 0.2; done
cp updates.example.crt /usr/local/share/ca-certificates/updates.example.crt
update-ca-certificates >/dev/null
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done
(cd "$install" && mono ClassLaser.exe)
