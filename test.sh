#!/usr/bin/env bash
# Installs what is missing (Mono, libgdiplus, PostgreSQL), starts PostgreSQL with the schemas from db/,
# builds everything and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
need=()
command -v mono >/dev/null || need+=(mono-complete)
ls /usr/lib/libgdiplus.so* >/dev/null 2>&1 || need+=(libgdiplus)
[ -x /usr/lib/postgresql/15/bin/postgres ] || need+=(postgresql)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
export MONO_IOMAP=all
bash db/pg.sh --reset
dotnet test tests/LanriZa.Tests/LanriZa.Tests.csproj
