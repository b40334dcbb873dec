#!/usr/bin/env bash
# Builds stubs/StandIns (the HTTPS stand-ins on 127.0.0.1:443) into its own folder and starts it in
# the background; run again, it stops the copy it started before and starts the new build.
# Run as root after setup.sh has made the certificate and mapped the hosts.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=/var/lib/selvenex-stubs/standins
pidfile=/var/lib/selvenex-stubs/standins.pid
log=/tmp/selvenex-standins.log

command -v curl >/dev/null || { apt-get update -qq; apt-get install -y -qq curl >/dev/null; }
rm -rf "$out"; mkdir -p "$out"
dotnet build -c Release "$here/StandIns/StandIns.csproj" -o "$out" -nologo -v q

if [ -s "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; then
  kill "$(cat "$pidfile")"
  for _ in $(seq 50); do kill -0 "$(cat "$pidfile")" 2>/dev/null || break; sleep 0.2; done
fi
cd "$out"
nohup dotnet "$out/StandIns.dll" >"$log" 2>&1 &
echo $! >"$pidfile"

for _ in $(seq 60); do
  if curl -sf -o /dev/null https://accounts.example/; then exit 0; fi
  sleep 0.5
done
echo "The stand-ins did not answer on https://accounts.example/; see $log" >&2
exit 1
