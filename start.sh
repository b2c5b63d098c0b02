#!/usr/bin/env bash
# Starts the backend stand-in (stubs/Server) on 127.0.0.1 with a player and an admin account and
# the mods in stubs/Server/mods, unless it already runs, then the launcher pointed at it. The
# stand-in keeps running after the launcher closes, so a remembered session holds on the next start.
set -euo pipefail
cd "$(dirname "$0")"
up() { (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; }
dotnet build src/MiveFen.csproj -nologo -v q
if ! up; then
  dotnet build stubs/Server/Server.csproj -nologo -v q
  nohup dotnet stubs/Server/bin/Debug/net10.0/Server.dll --user oyuncu:oyuncu123 --admin yonetici:yonetici123 \
    --mods stubs/Server/mods --motd "Peltaria SMP - sakura sezonu" > "${TMPDIR:-/tmp}/mivefen-standin.log" 2>&1 &
  for _ in $(seq 50); do up && break; sleep 0.2; done
fi
export MIVEFEN_API_URL=http://127.0.0.1:5080/ MIVEFEN_SERVER_HOST=127.0.0.1 \
  MIVEFEN_FABRIC_META_URL=http://127.0.0.1:5080/fabric/
exec dotnet src/bin/Debug/net10.0/MiveFen.dll
