#!/usr/bin/env bash
# Stops the Samba AD DC that start.sh started (by its recorded process id).
HERE="$(cd "$(dirname "$0")" && pwd)"
. "$HERE/settings.sh"
P="$LIAM_SAMBA_DIR/samba.pid"
[ -f "$P" ] && kill "$(cat "$P")" 2>/dev/null && echo "samba: stopped"
rm -f "$P"
exit 0
