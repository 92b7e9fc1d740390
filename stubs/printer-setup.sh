#!/usr/bin/env bash
# Sets up the stand-in printer: a CUPS queue named SetConnection whose jobs land as files in a
# folder (the first argument, /tmp/setconnection-prints unless given), through the backend
# cups-backend beside this script. Installs cups if missing and starts cupsd; prints the folder.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
folder="${1:-/tmp/setconnection-prints}"
command -v cupsd >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq cups; }
install -m 0700 "$here/cups-backend" /usr/lib/cups/backend/setconnection
mkdir -p "$folder"
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 0.2; done
lpadmin -p SetConnection -E -v "setconnection:$folder" -m raw
lpadmin -d SetConnection
echo "$folder"
