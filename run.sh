#!/bin/bash
# Starts / stops the web application (006_StackExchangeWeb): nginx on 127.0.0.1:$PORT in front of Debian's
# fastcgi-mono-server4 (xsp4 crashes on Mono 6.8). Configuration, logs and pids go to $RUN_DIR (default /tmp/backend-run).
# usage: run.sh start|stop   env: PORT (default 8080); NO_BUILD=1 skips the build; WEB_COPY=DIR serves a copy of the web root
# made in DIR (so that SaveDatabase and the search indices do not write into the shipped App_Data)
cd "$(dirname "$(readlink -f "$0")")"
WEB=${WEB_COPY:-$PWD/006_StackExchangeWeb}
RUN=${RUN_DIR:-/tmp/backend-run}
PORT=${PORT:-8080}
FCGI=127.0.0.1:$((PORT+1000))

stop() {
  for name in nginx fastcgi; do
    [ -f "$RUN/$name.pid" ] || continue
    pid=$(cat "$RUN/$name.pid")
    kill "$pid" 2>/dev/null
    while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
    rm -f "$RUN/$name.pid"
  done
}

start() {
  stop
  [ -n "$NO_BUILD" ] || dotnet build BackEnd.csproj || exit 1
  [ -z "$WEB_COPY" ] || { mkdir -p "$WEB" && cp -r 006_StackExchangeWeb/. "$WEB/"; } || exit 1
  mkdir -p "$WEB/bin" "$RUN/tmp"
  cp bin/Debug/net48/*.dll bin/Debug/net48/*.pdb "$WEB/bin/" 2>/dev/null
  nohup fastcgi-mono-server4 /applications=/:"$WEB" /socket=tcp:$FCGI /logfile="$RUN/fastcgi.log" /loglevels=Standard \
    > "$RUN/fastcgi.out" 2>&1 &
  echo $! > "$RUN/fastcgi.pid"
  # it exits at once when it cannot listen (e.g. its port is taken): do not report a start then
  sleep 2
  kill -0 "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || { cat "$RUN/fastcgi.out"; rm -f "$RUN/fastcgi.pid"; exit 1; }
  cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN/tmp/body;
  fastcgi_temp_path $RUN/tmp/fastcgi;
  proxy_temp_path $RUN/tmp/proxy;
  uwsgi_temp_path $RUN/tmp/uwsgi;
  scgi_temp_path $RUN/tmp/scgi;
  server {
    listen 127.0.0.1:$PORT;
    root $WEB;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass $FCGI;
    }
  }
}
CONF
  nginx -c "$RUN/nginx.conf" -g "user $(id -un);" || exit 1
  echo "started: http://127.0.0.1:$PORT/ (logs in $RUN)"
}

case "$1" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop"; exit 2 ;;
esac
