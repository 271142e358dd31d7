# The test domain that stubs/samba/start.sh provisions, as environment variables for the tests
# and for the System.DirectoryServices stand-ins. Source this file; every value can be overridden.
export LIAM_AD_REALM="${LIAM_AD_REALM:-LIAM.TEST}"                       # Kerberos realm / DNS domain
export LIAM_AD_NETBIOS="${LIAM_AD_NETBIOS:-LIAM}"                        # NETBIOS domain name
export LIAM_AD_BASEDN="${LIAM_AD_BASEDN:-DC=liam,DC=test}"               # domain root
export LIAM_AD_GROUPPATH="${LIAM_AD_GROUPPATH:-OU=Liam,DC=liam,DC=test}" # OU of the seeded groups
export LIAM_AD_DOMAIN="${LIAM_AD_DOMAIN:-localhost}"                     # host name in settings (provider Domain)
export LIAM_AD_USER="${LIAM_AD_USER:-Administrator@LIAM.TEST}"           # bind user where the code gives none
export LIAM_AD_PASSWORD="${LIAM_AD_PASSWORD:-Liam.Test.2024}"            # the Administrator's password
export USERDNSDOMAIN="${USERDNSDOMAIN:-$LIAM_AD_DOMAIN}"                 # server of server-less LDAP paths
export LIAM_SAMBA_DIR="${LIAM_SAMBA_DIR:-/tmp/liam-samba}"               # folder of the run
