#!/usr/bin/env bash
# Exchange schema preparation for the Samba AD DC of stubs/samba (stands in for the schema step of an
# Exchange setup): adds the attribute mailNickname and lets every mail recipient, user or group,
# hold it. The Exchange stand-in writes it and the Exchange plug-in searches by it. Run it after
# stubs/samba/start.sh; it works on the DC's database in $LIAM_SAMBA_DIR, running or not, and does
# nothing when the attribute is there.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
. "$HERE/../samba/settings.sh"
/usr/bin/python3 - "$LIAM_SAMBA_DIR" <<'PY'
import sys
from samba.samdb import SamDB
from samba.auth import system_session
from samba.param import LoadParm
lp = LoadParm(); lp.load(sys.argv[1] + "/etc/smb.conf"); lp.set("dsdb:schema update allowed", "true")
db = SamDB(url=sys.argv[1] + "/private/sam.ldb", session_info=system_session(), lp=lp)
schema = str(db.get_schema_basedn())
if db.search(base=schema, expression="(lDAPDisplayName=mailNickname)"):
    sys.exit(0)
db.add_ldif("""dn: CN=Mail-Nickname,%s
objectClass: attributeSchema
lDAPDisplayName: mailNickname
attributeID: 1.2.840.113556.1.8000.2554.46836.14366.62753.20106.40073.8071729.13617186.1
attributeSyntax: 2.5.5.12
oMSyntax: 64
isSingleValued: TRUE
searchFlags: 1
""" % schema)
db.modify_ldif("""dn: CN=Mail-Recipient,%s
changetype: modify
add: mayContain
mayContain: mailNickname
""" % schema)
print("exchange schema: mailNickname added")
PY
