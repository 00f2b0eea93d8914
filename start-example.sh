#!/usr/bin/env bash
# Starts the wrapper's example, a small ASP.NET app of generic handlers, on http://localhost:18083,
# with the platform stand-in on port 18082 seeded from the example's seed.json.
# Debian 12's xsp4 dies at start (its TLS types are gone from Mono 6.8's Mono.Security), so the
# app runs under Mono's FastCGI server from the same xsp sources, behind nginx.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
example="$root/NorriTia.RESTAPIWrapper/example"
run="$root/run/example"
mkdir -p "$run"

for p in mono-fastcgi-server4 nginx; do
  dpkg -s "$p" >/dev/null 2>&1 || { apt-get update; DEBIAN_FRONTEND=noninteractive apt-get install -y "$p"; }
done

dotnet build "$root/BackEnd.slnx" -v q -nologo
mkdir -p "$example/bin"
cp "$root/NorriTia.RESTAPIWrapper/bin/Debug/net48/"*.dll "$example/bin/"

cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  client_body_temp_path $run;
  fastcgi_temp_path $run;
  server {
    listen 127.0.0.1:18083;
    root $example;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SERVER_NAME \$host;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:18084;
    }
  }
}
CONF

mono "$root/stubs/PlatformServer/bin/Debug/net48/PlatformServer.exe" 18082 "$example/seed.json" &
pids=$!
MONO_IOMAP=all fastcgi-mono-server4 /socket=tcp:127.0.0.1:18084 /applications=/:"$example" &
pids="$pids $!"
trap 'kill $pids 2>/dev/null' EXIT

nginx -c "$run/nginx.conf" -g "daemon off;"
