#!/usr/bin/env bash
# Serves the web application on 127.0.0.1 at the port given as the argument, in the foreground:
# fastcgi-mono-server4 (Mono's ASP.NET) behind nginx, their configs written into a scratch folder.
# Stops both on exit.
set -euo pipefail
port=${1:?usage: ./start.sh PORT}
root=$(cd "$(dirname "$0")" && pwd)
web=$root/web

for dll in FlashGateway vb samplesadocsharp; do
	[ -f "$web/bin/$dll.dll" ] || { dotnet build "$root/FlashGateway.slnx"; break; }
done
[ -f "$web/samples/db/Northwind.mdb" ] ||
	sqlite3 "$web/samples/db/Northwind.mdb" ".import --csv '$web/samples/db/Customers.csv' Customers"

scratch=$(mktemp -d)
cat > "$scratch/nginx.conf" <<CONF
$( [ "$(id -u)" = 0 ] && echo "user root;" )
worker_processes 1;
daemon off;
pid $scratch/nginx.pid;
error_log $scratch/error.log;
events { }
http {
	access_log off;
	client_body_temp_path $scratch/body;
	fastcgi_temp_path $scratch/fastcgi;
	proxy_temp_path $scratch/proxy;
	uwsgi_temp_path $scratch/uwsgi;
	scgi_temp_path $scratch/scgi;
	server {
		listen 127.0.0.1:$port;
		root $web;
		index gateway.aspx;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_pass unix:$scratch/mono.sock;
		}
	}
}
CONF

pids=()
stop() {
	trap - EXIT INT TERM
	kill "${pids[@]}" 2>/dev/null || true
	wait 2>/dev/null || true
	rm -rf "$scratch"
}
trap stop EXIT
trap 'exit 0' INT TERM

# Logger builds its paths with backslashes; the web service proxy is built with wsdl.exe and
# csc.exe from the PATH, and a new dll in bin/ must not restart the application.
MONO_IOMAP=all MONO_MANAGED_WATCHER=disabled PATH="$root/stubs:/usr/lib/mono/4.5:$PATH" \
	fastcgi-mono-server4 /applications=/:"$web" /socket=unix:"$scratch/mono.sock" &
pids+=($!)
nginx -e "$scratch/error.log" -p "$scratch" -c "$scratch/nginx.conf" &
pids+=($!)
wait -n
