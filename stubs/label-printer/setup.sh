#!/bin/bash
# Stand-in c, the label printer: installs the label-file CUPS backend, starts cupsd if it is not
# running, and adds the queue "StreamTag_Label" (3 x 2 in labels, label-printer.ppd) as the default
# printer. Each printed job lands as a PostScript file in /var/spool/label-printer (or in $1).
# System.Drawing on Linux takes as default paper the size whose PaperKind name equals the queue's
# PageSize option, and a label's PaperKind is Custom: so /etc/cups/lpoptions gets PageSize=Custom.
# Run as root; safe to run again; reads no input.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
jobs=${1:-/var/spool/label-printer}
queue=StreamTag_Label

install -o root -g root -m 0700 "$here/label-file" /usr/lib/cups/backend/label-file
install -d -m 0755 "$jobs"

if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    cupsd
    for _ in $(seq 50); do
        lpstat -r 2>/dev/null | grep -q "is running" && break
        sleep 0.2
    done
fi
lpstat -r | grep -q "is running" || { echo "cupsd did not start" >&2; exit 1; }

lpadmin -p "$queue" -E -v "label-file:$jobs" -P "$here/label-printer.ppd"
lpadmin -d "$queue"
options=/etc/cups/lpoptions
touch "$options"
sed -i "/ $queue /d" "$options"
echo "Default $queue PageSize=Custom" >> "$options"
cupsenable "$queue"
cupsaccept "$queue"
echo "Label printer $queue is the default; jobs land in $jobs"
