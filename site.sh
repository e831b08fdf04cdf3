#!/bin/sh
# Builds the site and serves it with fastcgi-mono-server4 behind nginx on 127.0.0.1.
#   ./site.sh [port]   build and start (port defaults to 8080)
#   ./site.sh stop     stop
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN="$ROOT/.run"
if [ "$1" = stop ]; then
    [ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null || true
    [ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true
    rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid" "$RUN/fastcgi.sock"
    exit 0
fi
PORT=${1:-8080}
dotnet build "$ROOT/site/ShippingAgent.Site.csproj" -nologo -v q
"$0" stop
mkdir -p "$RUN/tmp"
fastcgi-mono-server4 /applications=/:"$ROOT/site" /socket=unix:"$RUN/fastcgi.sock" \
    >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"
cat >"$RUN/nginx.conf" <<CONF
user $(id -un);
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events {}
http {
    access_log $RUN/access.log;
    client_body_temp_path $RUN/tmp;
    fastcgi_temp_path $RUN/tmp;
    proxy_temp_path $RUN/tmp;
    uwsgi_temp_path $RUN/tmp;
    scgi_temp_path $RUN/tmp;
    server {
        listen 127.0.0.1:$PORT;
        root $ROOT/site;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass unix:$RUN/fastcgi.sock;
        }
    }
}
CONF
nginx -c "$RUN/nginx.conf" -e "$RUN/error.log"
for i in $(seq 1 60); do
    [ -S "$RUN/fastcgi.sock" ] && break
    sleep 1
done
echo "Shipping Agent is at http://127.0.0.1:$PORT/ (stop: ./site.sh stop)"
