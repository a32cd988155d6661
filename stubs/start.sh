#!/usr/bin/env bash
# Starts this machine's stand-ins for the agent's outside world, then the agent:
#   - the store's server: stubs/store, HTTPS on 127.0.0.1:8443 (log and certificate in $RUN);
#   - network printers: one snmpd per stubs/printers/ADDRESS.conf, on ADDRESS port 161;
#   - USB printers: the local cupsd with the queues of stubs/usb-queues.txt (usb:// device URIs).
# Usage: bash stubs/start.sh DATA_FOLDER    the agent keeps its files under DATA_FOLDER
#        bash stubs/start.sh DATA_FOLDER client    the same, as a USB client install
#        bash stubs/start.sh --stand-ins     the stand-ins alone
# Stand-ins already running are left as they are. Needs root for port 161 and cupsd.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
RUN=${RUN:-/tmp/dradazo-stand-ins}
mkdir -p "$RUN"

need=()
command -v snmpd >/dev/null || need+=(snmpd)
[ -x /usr/lib/cups/backend/usb ] || need+=(cups)
command -v lpadmin >/dev/null || need+=(cups-client)
command -v curl >/dev/null || need+=(curl)
[ "${1:-}" = --stand-ins ] || [ -n "${DISPLAY:-}" ] || command -v Xvfb >/dev/null || need+=(xvfb)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

for conf in "$here"/printers/*.conf; do
  address=$(basename "$conf" .conf)
  pid="$RUN/snmpd-$address.pid"
  [ -f "$pid" ] && kill -0 "$(cat "$pid")" 2>/dev/null && continue
  MIBS= MIBDIRS=/nonexistent snmpd -C -c "$conf" -p "$pid" -Lf "$RUN/snmpd-$address.log" "udp:$address:161"
done

# lpstat -r exits 0 whether or not the scheduler runs: read what it says.
cups_running() { LC_ALL=C lpstat -h localhost:631 -r 2>/dev/null | grep -q "is running"; }
cups_running || cupsd
for _ in $(seq 40); do cups_running && break; sleep 0.25; done
grep -v '^#' "$here/usb-queues.txt" | while read -r name uri; do lpadmin -h localhost:631 -p "$name" -E -v "$uri"; done

if ! [ -f "$RUN/store.pid" ] || ! kill -0 "$(cat "$RUN/store.pid")" 2>/dev/null; then
  dotnet build -v q "$here/store" >/dev/null
  nohup dotnet run --no-build --project "$here/store" -- "$here/store/store-data.json" "$RUN/store-certificate.pem" > "$RUN/store.log" 2>&1 &
  echo $! > "$RUN/store.pid"
  for _ in $(seq 120); do [ -s "$RUN/store-certificate.pem" ] && curl -s -o /dev/null --cacert "$RUN/store-certificate.pem" https://127.0.0.1:8443/agent/updates/none && break; sleep 0.5; done
fi
echo "Stand-ins ready: store https://127.0.0.1:8443 (certificate $RUN/store-certificate.pem), printers $(cd "$here/printers" && ls | sed 's/\.conf$//' | tr '\n' ' ')and CUPS queues $(grep -v '^#' "$here/usb-queues.txt" | cut -d' ' -f1 | tr '\n' ' ')"
[ "${1:?usage: bash stubs/start.sh DATA_FOLDER, or --stand-ins}" = --stand-ins ] && exit 0

if [ -z "${DISPLAY:-}" ]; then
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1400x950x24 >/dev/null 2>&1 & sleep 1; }
  export DISPLAY=:99
fi
# The installer, which is not part of these sources, chooses the role: "client" stands in for it
# by writing a new data folder's first configuration as a USB client.
config="$1/DRADAZO/Agente/agent-configuration.json"
if [ "${2:-}" = client ] && ! [ -f "$config" ]; then
  mkdir -p "$(dirname "$config")"
  printf '{ "Role": "client", "NetworkCollectionEnabled": false, "UsbCollectionEnabled": true, "InstallationId": "%s" }\n' "$(cat /proc/sys/kernel/random/uuid)" > "$config"
fi
mkdir -p "$1"
dotnet build -v q "$here/../Dradazo.Agent.Tray" >/dev/null
SSL_CERT_FILE="$RUN/store-certificate.pem" XDG_DATA_HOME=$(cd "$1" && pwd) exec dotnet run --no-build --project "$here/../Dradazo.Agent.Tray"
