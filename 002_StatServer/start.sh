#!/usr/bin/env bash
# Serves 002_StatServer on 127.0.0.1:<port> (default 8080), fastcgi-mono-server4 behind nginx, until stopped.
# bash 002_StatServer/start.sh [port] [site folder]: without a site folder it builds src/ and serves it.
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
site=${2:-$here/src}
[ -n "$2" ] || dotnet build "$here/src/StatServer.csproj" -nologo -v q
[ -f "$site/App_Data/log.sdf" ] || sqlite3 "$site/App_Data/log.sdf" < "$site/App_Data/logdata.sql"
run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit' INT TERM
cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$((port + 1));
        }
    }
}
CONF
export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$site"/ /socket=tcp:127.0.0.1:$((port + 1)) &
nginx -c "$run/nginx.conf" -g 'daemon off;' &
wait
