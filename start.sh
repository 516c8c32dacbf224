#!/usr/bin/env bash
# Builds the web part and serves the example site, or the site folder given second, on http://127.0.0.1:PORT/
# (8080 by default) through nginx and Mono's FastCGI server, until stopped.
set -euo pipefail
cd "$(dirname "$0")"
port=${1:-8080}
site=$(realpath "${2:-site}")
dotnet build -nologo -v q src >&2
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
user root;
pid $run/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            fastcgi_pass unix:$run/fastcgi.socket;
            include /etc/nginx/fastcgi_params;
            fastcgi_index Default.aspx;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
fastcgi-mono-server4 /applications=/:"$site" /socket=unix:"$run/fastcgi.socket" &
nginx -c "$run/nginx.conf" -g 'daemon off;' &
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
wait -n
