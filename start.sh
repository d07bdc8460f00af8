#!/usr/bin/env bash
# Starts the console on 127.0.0.1: the web application in src/ under Mono (fastcgi-mono-server4
# behind nginx) and the stand-in display-management server of stubs/Server. Ctrl+C stops all.
# Ports: HTTP_PORT and FASTCGI_PORT below; the servers' socket is set in src/Web.config
# (ServerSocketPort) and stubs/Server/App.config (ConsoleSocketUrl).
set -euo pipefail
cd "$(dirname "$0")"
HTTP_PORT=${HTTP_PORT:-8090}
FASTCGI_PORT=${FASTCGI_PORT:-8092}
run=$PWD/run
mkdir -p "$run/nginx"

[ -d src/node_modules/jquery ] || (cd src && npm install --no-audit --no-fund)
dotnet build src/IXVEVO.Hinch.Server.Web.csproj -nologo -v q
dotnet build stubs/Server/DisplayServer.csproj -nologo -v q

pids=()
stop() {
    [ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
}
trap stop EXIT
trap 'exit 0' INT TERM

cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
    access_log $run/nginx/access.log;
    client_body_temp_path $run/nginx/body;
    fastcgi_temp_path $run/nginx/fastcgi;
    proxy_temp_path $run/nginx/proxy;
    uwsgi_temp_path $run/nginx/uwsgi;
    scgi_temp_path $run/nginx/scgi;
    client_max_body_size 20m;
    server {
        listen 127.0.0.1:$HTTP_PORT;
        underscores_in_headers on;
        root $PWD/src;
        location / {
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF

fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" > "$run/fastcgi.log" 2>&1 &
pids+=($!)
nginx -c "$run/nginx.conf" &
pids+=($!)

# The first request starts the application, and with it the socket that servers connect to.
for _ in $(seq 1 120); do
    curl -fs -o /dev/null "http://127.0.0.1:$HTTP_PORT/Login" && break
    sleep 1
done
mono stubs/Server/bin/Debug/net48/DisplayServer.exe > "$run/server.log" 2>&1 &
pids+=($!)
echo "Display console: http://127.0.0.1:$HTTP_PORT/ (sign in as admin / Admin@123; logs in run/)"
wait
