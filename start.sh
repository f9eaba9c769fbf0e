#!/usr/bin/env bash
# Builds the site, makes src/App_Data/wygl.db from schema.sql when it is missing, and serves
# http://127.0.0.1:8080/AlipayAsynNotify.aspx (nginx in front of fastcgi-mono-server4) until stopped.
# SIGTERM or Ctrl-C ends both servers.
set -e
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
dotnet build src -nologo -v q
[ -f src/App_Data/wygl.db ] || sqlite3 src/App_Data/wygl.db < src/App_Data/schema.sql
mkdir -p .nginx
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 &
mono_pid=$!
nginx -p "$root" -c nginx.conf -g 'daemon off;' &
nginx_pid=$!
trap 'kill $nginx_pid $mono_pid 2>/dev/null; wait' TERM INT
echo "serving http://127.0.0.1:8080/AlipayAsynNotify.aspx"
wait
