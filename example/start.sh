#!/usr/bin/env bash
# Builds Library.Core into example/bin and serves this example site on 127.0.0.1:PORT (default 8080)
# through fastcgi-mono-server4 behind nginx, until Ctrl-C.
set -e
site=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
dotnet build "$site/../src/Library.Core.csproj" -c Release -o "$site/bin"
run=$(mktemp -d)
sed -e "s|@PORT@|$port|g; s|@RUN@|$run|g; s|@SITE@|$site|g" "$site/nginx.conf" > "$run/nginx.conf"
fastcgi-mono-server4 /applications=/:"$site" /socket=unix:"$run/fastcgi.sock" &
trap 'kill $! 2>/dev/null' EXIT
echo "serving http://127.0.0.1:$port/Default.aspx"
nginx -c "$run/nginx.conf" -p "$run"
