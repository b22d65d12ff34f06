#!/usr/bin/env bash
# Starts PostgreSQL (loading db/ on first use), the stand-in servers from stubs/ and the program.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
bash db/pg.sh
dotnet build src/LanriZa.csproj -nologo -v q
dotnet build stubs/Servers/Servers.csproj -nologo -v q
mono stubs/Servers/bin/Debug/net48/Servers.exe src/configuration.json &
servers=$!
trap 'kill $servers 2>/dev/null' EXIT
mono src/bin/Debug/net48/LanriZa.exe
