#!/usr/bin/env bash
# Builds the site, makes src/App_Data/tds.db from schema.sql when it is missing, and serves src/ on
# http://127.0.0.1:$PORT/ through fastcgi-mono-server4 behind nginx. Ctrl-C stops both.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
dotnet build src/TdsWeb.csproj -nologo -v q
[ -f src/App_Data/tds.db ] || sqlite3 src/App_Data/tds.db < src/App_Data/schema.sql
mkdir -p run
cat > run/nginx.conf <<CONF
daemon off;
pid $PWD/run/nginx.pid;
error_log $PWD/run/nginx-error.log;
events {}
http {
    access_log off;
    client_body_temp_path $PWD/run;
    fastcgi_temp_path $PWD/run;
    server {
        listen 127.0.0.1:$PORT;
        root $PWD/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
CONF
export MONO_IOMAP=all
fastcgi-mono-server4 --applications=/:"$PWD/src" --socket=tcp:127.0.0.1:$FASTCGI_PORT &
trap 'kill $! 2>/dev/null' EXIT
echo "Serving on http://127.0.0.1:$PORT/"
nginx -c "$PWD/run/nginx.conf"
