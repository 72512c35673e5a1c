#!/bin/sh
# Stand-in de las impresoras: arranca el cupsd de Debian con dos colas en bruto, RalnoRo-Ticket (térmica)
# y RalnoRo-Matricial, cuyo backend (ralnorospool) deja cada trabajo en $RALNORO_SPOOL/ticket y /matricial
# (por omisión /tmp/ralnoro-spool). Requiere root y los paquetes cups y cups-client.
set -e
spool=${RALNORO_SPOOL:-/tmp/ralnoro-spool}
install -m 700 "$(dirname "$0")/ralnorospool" /usr/lib/cups/backend/ralnorospool
mkdir -p /run/cups "$spool/ticket" "$spool/matricial"
pgrep -x cupsd >/dev/null || cupsd
for i in 1 2 3 4 5 6 7 8 9 10; do [ -S /run/cups/cups.sock ] && break; sleep 1; done
lpadmin -p RalnoRo-Ticket -E -v "ralnorospool:$spool/ticket" -m raw 2>/dev/null
lpadmin -p RalnoRo-Matricial -E -v "ralnorospool:$spool/matricial" -m raw 2>/dev/null
lpstat -p
