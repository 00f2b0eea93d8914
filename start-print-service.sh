#!/usr/bin/env bash
# Starts the print service under mono-service in the foreground, with what it needs: CUPS and its
# PDF queue, the certificate Mono's HttpListener reads for BaseUri's port, and the platform
# stand-in (port 18081) holding the "printhost" domain that the DomainHostName setting names.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
run="$root/run"
mkdir -p "$run/eventlog"

dotnet build "$root/BackEnd.slnx" -v q -nologo
bin="$root/CheckinManager.PrintService/bin/Debug/net48"
platform="$root/stubs/PlatformServer/bin/Debug/net48/PlatformServer.exe"

lpstat -p PDF >/dev/null 2>&1 || { pgrep -x cupsd >/dev/null || cupsd; sleep 2; lpadmin -p PDF -v cups-pdf:/ -E -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd; }

# Mono's HttpListener serves https with <port>.cer and <port>.pvk from this folder, as netsh binds a
# certificate on Windows.
port=2016
certs="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/httplistener"
if [ ! -f "$certs/$port.cer" ]; then
  mkdir -p "$certs"
  makecert -r -n "CN=127.0.0.1" -sv "$certs/$port.pvk" "$certs/$port.cer"
fi

mkdir -p "$bin/_DomainData/printhost"
cat > "$bin/_DomainData/printhost/customer.config" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="ApplicationClientID" value="printservice" />
    <add key="OAuthClientID" value="printservice" />
    <add key="OAuthClientSecret" value="printservice-secret" />
    <add key="OAuthBaseAddress" value="http://localhost:18081/oauth/.well-known/openid-configuration" />
    <add key="ServiceAddress" value="http://localhost:18081/api/" />
  </appSettings>
</configuration>
XML
# User-scoped settings: Mono reads them from this user.config (its folder is named after the exe's
# location), not from the exe's own config file.
settings="${XDG_DATA_HOME:-$HOME/.local/share}/CheckinManager.PrintService/CheckinManager.PrintService.exe_Url_$(printf 'file://%s' "$bin/CheckinManager.PrintService.exe" | sha1sum | cut -d' ' -f1)"
mkdir -p "$settings"
sed -e 's#<value />#<value>printhost</value>#' -e 's#saasqa.portal.example</value>#saasqa.portal.example,https://*.example.org</value>#' \
  "$root/CheckinManager.PrintService/App.config" > "$settings/user.config"

mono "$platform" 18081 "$root/CheckinManager.PrintService/platform-seed.json" &
platform_pid=$!
trap 'kill $platform_pid 2>/dev/null' EXIT

cd "$bin"
MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$run/eventlog" mono-service --no-daemon -l:"$run/service.lock" CheckinManager.PrintService.exe
