#!/usr/bin/env bash
# Starts a Samba AD DC for the tests: installs Samba if missing, provisions the test domain of
# settings.sh into $LIAM_SAMBA_DIR, seeds seed.ldif, serves LDAP on 127.0.0.1 only and waits
# until LDAP answers. An LDAP server already answering on 127.0.0.1:389 is reused.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
. "$HERE/settings.sh"
D="$LIAM_SAMBA_DIR"

ldap_answers() {
  python3 - <<'PY'
import socket, sys
try:
    s = socket.create_connection(("127.0.0.1", 389), 2)
    s.settimeout(2)
    s.sendall(bytes.fromhex("300c020101600702010304008000"))  # anonymous simple bind
    sys.exit(0 if b"\x61\x07\x0a\x01\x00" in s.recv(64) else 1)
except OSError:
    sys.exit(1)
PY
}

if ldap_answers; then echo "samba: LDAP already answers on 127.0.0.1:389"; exit 0; fi

if ! command -v samba >/dev/null || ! dpkg -s samba-dsdb-modules samba-ad-provision >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq samba samba-dsdb-modules samba-ad-provision >/dev/null
fi

rm -rf "$D" && mkdir -p "$D"
samba-tool domain provision --realm="$LIAM_AD_REALM" --domain="$LIAM_AD_NETBIOS" --server-role=dc \
  --dns-backend=NONE --adminpass="$LIAM_AD_PASSWORD" --targetdir="$D" --host-name=dc1 \
  --option="interfaces = 127.0.0.1" --option="bind interfaces only = yes" \
  --option="server services = ldap, cldap" --option="log file = $D/log.%m" \
  --option="pid directory = $D/run" > "$D/provision.log" 2>&1
sed -i 's/^\[global\]$/[global]\n\tldap server require strong auth = no/' "$D/etc/smb.conf"

/usr/bin/python3 - "$D" "$HERE/seed.ldif" <<'PY'
import sys
from samba.samdb import SamDB
from samba.auth import system_session
from samba.param import LoadParm
lp = LoadParm(); lp.load(sys.argv[1] + "/etc/smb.conf")
db = SamDB(url=sys.argv[1] + "/private/sam.ldb", session_info=system_session(), lp=lp)
db.add_ldif(open(sys.argv[2]).read())
PY

nohup samba -F -M single -s "$D/etc/smb.conf" < /dev/null > "$D/samba.out" 2>&1 &
echo $! > "$D/samba.pid"
for _ in $(seq 60); do
  if ldap_answers; then echo "samba: $LIAM_AD_REALM answers on 127.0.0.1:389 (pid $(cat "$D/samba.pid"))"; exit 0; fi
  sleep 1
done
echo "samba: LDAP did not answer, see $D/samba.out" >&2; exit 1
