#!/usr/bin/env bash
# Stand-in for the Windows sign-in: a local Kerberos realm whose ticket SqlClient signs in with for
# Integrated Security=SSPI. Then starts stubs/sqlexpress.py on $SQLEXPRESS_DATA. Run as root.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
export PATH=$PATH:/usr/sbin
if ! type krb5kdc kadmin.local kinit python3 >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y krb5-kdc krb5-admin-server krb5-user python3
fi
realm=SOCTRANSFER.LOCAL user=$(id -un) password=soctransfer
if [ ! -e /var/lib/krb5kdc/principal ]; then
  printf '[libdefaults]\n default_realm = %s\n dns_canonicalize_hostname = false\n[realms]\n %s = {\n  kdc = 127.0.0.1\n }\n' \
    $realm $realm > /etc/krb5.conf
  kdb5_util create -s -r $realm -P "$password"
  kadmin.local -q "addprinc -pw $password $user"
  kadmin.local -q "addprinc -randkey MSSQLSvc/$(hostname -f):sqlexpress"
fi
pgrep -x krb5kdc >/dev/null || krb5kdc
echo "$password" | kinit "$user" >/dev/null
mkdir -p "$SQLEXPRESS_DATA"
pkill -f 'python3 .*/sqlexpress[.]py' && sleep 1
: >/tmp/sqlexpress.out
nohup python3 "$here/sqlexpress.py" </dev/null >/tmp/sqlexpress.out 2>&1 &
until grep -q listening /tmp/sqlexpress.out; do kill -0 $!; sleep 0.2; done
