#!/usr/bin/env bash
# Builds the portal and serves it on http://127.0.0.1:$PORT/ (default 8080) with nginx in front of
# fastcgi-mono-server4, until Ctrl-C. APP_DIR (default src) is the web root, RUN_DIR (default .run)
# holds nginx's files and the event log; NO_BUILD=1 skips the build. The Windows authentication
# stand-in goes into the web root's bin folder, where it signs every request in.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9001}
APP_DIR=$(realpath "${APP_DIR:-src}")
RUN_DIR=$(realpath -m "${RUN_DIR:-.run}")
if [ "${NO_BUILD:-}" != 1 ]; then
    dotnet build src/SelfService.csproj -nologo -v q
    dotnet build stubs/WindowsAuthentication/WindowsAuthentication.csproj -nologo -v q
fi
cp stubs/WindowsAuthentication/bin/WindowsAuthentication.Stub.dll "$APP_DIR/bin/"
mkdir -p "$RUN_DIR/eventlog"
sed -e "s#@RUN_DIR@#$RUN_DIR#g" -e "s#@APP_DIR@#$APP_DIR#g" -e "s#@PORT@#$PORT#g" \
    -e "s#@FASTCGI_PORT@#$FASTCGI_PORT#g" nginx.conf > "$RUN_DIR/nginx.conf"

# The SDK stand-in's management group, the Windows folder that the Task Scheduler path names, and
# Mono's file-backed event log.
export MANAGEMENT_GROUP_DATA=${MANAGEMENT_GROUP_DATA:-$PWD/stubs/ManagementGroup.xml}
export programfiles=${programfiles:-'C:\Program Files'}
export MONO_EVENTLOG_TYPE=local:$RUN_DIR/eventlog

fastcgi-mono-server4 /applications=/:"$APP_DIR" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" > "$RUN_DIR/fastcgi.log" 2>&1 &
FASTCGI_PID=$!
nginx -p "$RUN_DIR" -e "$RUN_DIR/nginx-error.log" -c "$RUN_DIR/nginx.conf" -g 'daemon off;' &
NGINX_PID=$!
trap 'kill $FASTCGI_PID $NGINX_PID 2>/dev/null' EXIT
trap 'exit 0' INT TERM
echo "Serving http://127.0.0.1:$PORT/"
wait
