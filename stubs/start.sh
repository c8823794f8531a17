#!/usr/bin/env bash
# Starts the stand-in servers (eSign server and CA server) on http://127.0.0.1:80, in the background.
# Points ca-int.example at this machine in /etc/hosts when it isn't yet. Stop them with stubs/stop.sh.
set -e
cd "$(dirname "$0")"
grep -q "ca-int.example" /etc/hosts || echo "127.0.0.1 ca-int.example" >> /etc/hosts
answers() { (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null; }
if answers; then echo "stand-in servers already answer on port 80"; exit 0; fi
dotnet build -c Release -p:UseSharedCompilation=false -nologo -v q -o bin/out Stubs.csproj
mkdir -p data
nohup dotnet bin/out/Stubs.dll --urls http://127.0.0.1:80 > data/server.log 2>&1 &
echo $! > data/stubs.pid
for i in $(seq 1 60); do
  if answers; then echo "stand-in servers started (pid $(cat data/stubs.pid))"; exit 0; fi
  sleep 1
done
echo "stand-in servers did not answer; see stubs/data/server.log" >&2
exit 1
