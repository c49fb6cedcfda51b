#!/usr/bin/env bash
# Runs a command with the stand-in MongoDB server (server.js) started on a loopback port and
# stopped afterwards. Usage: bash stubs/mongo/with-server.sh COMMAND [ARGS...]
# The port comes from SECURITY_MONGODB_PORT (default 27117); the data context is pointed at it
# through SECURITY_MONGODB_CONNECTION.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
[ -d "$here/node_modules" ] || (cd "$here" && npm ci --no-audit --no-fund --silent)

export SECURITY_MONGODB_PORT=${SECURITY_MONGODB_PORT:-27117}
export SECURITY_MONGODB_CONNECTION="mongodb://localhost:${SECURITY_MONGODB_PORT}/?directConnection=true"

node "$here/server.js" > "${TMPDIR:-/tmp}/security-mongo-stand-in.log" 2>&1 &
server=$!
trap 'kill "$server" 2>/dev/null || true' EXIT
for _ in $(seq 1 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$SECURITY_MONGODB_PORT") 2>/dev/null && break
  kill -0 "$server" 2>/dev/null || { cat "${TMPDIR:-/tmp}/security-mongo-stand-in.log" >&2; exit 1; }
  sleep 0.1
done
"$@"
