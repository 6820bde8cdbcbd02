# Sourced by .ci/run (and usable by hand: `. .ci/env.sh`): starts PostgreSQL 15 on 127.0.0.1:5432 with a password for the
# postgres role, and prepares the private Mono registry that stands for the Windows host's machine identity.
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
export MELTAVEX_PG_PASSWORD=${MELTAVEX_PG_PASSWORD:-meltavex}
runuser -u postgres -- psql -qc "ALTER ROLE postgres PASSWORD '$MELTAVEX_PG_PASSWORD'" >/dev/null
# The Windows host keeps the machine's SID at HKLM\System\Meltavex\ID (read by Win32.GetLocalMachineSID); Mono's registry is
# files under MONO_REGISTRY_PATH, so this machine's ID (from /etc/machine-id) is written there.
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$PWD/.mono-registry}
mid=$(cat /etc/machine-id 2>/dev/null || hostname | md5sum)
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/system/meltavex"
printf '<values>\n<value name="ID"\ntype="string">S-1-5-21-%u-%u-%u</value>\n</values>\n' \
  "0x${mid:0:8}" "0x${mid:8:8}" "0x${mid:16:8}" > "$MONO_REGISTRY_PATH/LocalMachine/system/meltavex/values.xml"
# The site database: every schema file the code ships (NNN_*/sql/*.sql, in part order) is applied to database "meltavex".
export MELTAVEX_DB=${MELTAVEX_DB:-meltavex}
runuser -u postgres -- psql -qtc "SELECT 1 FROM pg_database WHERE datname='$MELTAVEX_DB'" | grep -q 1 ||
  runuser -u postgres -- createdb "$MELTAVEX_DB"
for f in $(ls 0*/sql/*.sql 2>/dev/null | sort); do
  runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -d "$MELTAVEX_DB" < "$f" >/dev/null
done
# The LDAP directory of the LDAP tests: a private OpenLDAP slapd (Debian package slapd) on 127.0.0.1:$MELTAVEX_LDAP_PORT with
# an empty database for dc=meltavex,dc=test (administrator cn=admin,dc=meltavex,dc=test, password $MELTAVEX_LDAP_PASSWORD) and
# the memberof overlay (users' memberOf, as in Active Directory; entryUUID is the group id). The tests load their entries
# (tests/Meltavex.Tests/Ldap/directory.ldif) themselves. Files in $MELTAVEX_LDAP_DIR; left running, like PostgreSQL.
export MELTAVEX_LDAP_PORT=${MELTAVEX_LDAP_PORT:-3890} MELTAVEX_LDAP_PASSWORD=${MELTAVEX_LDAP_PASSWORD:-meltavex}
export MELTAVEX_LDAP_DIR=${MELTAVEX_LDAP_DIR:-/tmp/meltavex-slapd}
if ! { [ -f "$MELTAVEX_LDAP_DIR/slapd.pid" ] && kill -0 "$(cat "$MELTAVEX_LDAP_DIR/slapd.pid")" 2>/dev/null; }; then
  mkdir -p "$MELTAVEX_LDAP_DIR/data"
  cat > "$MELTAVEX_LDAP_DIR/slapd.conf" <<SLAPD
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
modulepath /usr/lib/ldap
moduleload back_mdb
moduleload memberof
pidfile $MELTAVEX_LDAP_DIR/slapd.pid
database mdb
suffix "dc=meltavex,dc=test"
rootdn "cn=admin,dc=meltavex,dc=test"
rootpw $MELTAVEX_LDAP_PASSWORD
directory $MELTAVEX_LDAP_DIR/data
overlay memberof
SLAPD
  slapd -f "$MELTAVEX_LDAP_DIR/slapd.conf" -h "ldap://127.0.0.1:$MELTAVEX_LDAP_PORT/"
fi
# Database tests (007/008/017): the code's Local cluster listens on the Main port + 1, so a second cluster "15/local" runs on
# 127.0.0.1:5433 (same postgres password, database "meltavex"). The backup and dump tools run as the lower-case OS user
# (Environment.UserName), which is made a superuser with the same password on both clusters. The code calls the PostgreSQL
# tools as <Binary Root>/15/bin/<tool>.exe: each tool it names gets an .exe alias beside Debian's binary.
[ -d /etc/postgresql/15/local ] || pg_createcluster 15 local -p 5433 >/dev/null
pg_ctlcluster 15 local status >/dev/null 2>&1 || pg_ctlcluster 15 local start
runuser -u postgres -- psql -p 5433 -qc "ALTER ROLE postgres PASSWORD '$MELTAVEX_PG_PASSWORD'" >/dev/null
runuser -u postgres -- psql -p 5433 -qtc "SELECT 1 FROM pg_database WHERE datname='$MELTAVEX_DB'" | grep -q 1 ||
  runuser -u postgres -- createdb -p 5433 "$MELTAVEX_DB"
osuser=$(id -un | tr '[:upper:]' '[:lower:]')
for port in 5432 5433; do
  runuser -u postgres -- psql -p $port -qtc "SELECT 1 FROM pg_roles WHERE rolname='$osuser'" | grep -q 1 ||
    runuser -u postgres -- psql -p $port -qc "CREATE ROLE \"$osuser\" SUPERUSER LOGIN" >/dev/null
  runuser -u postgres -- psql -p $port -qc "ALTER ROLE \"$osuser\" PASSWORD '$MELTAVEX_PG_PASSWORD'" >/dev/null
done
for tool in pg_dump pg_dumpall pg_basebackup psql pg_ctl; do ln -sf $tool /usr/lib/postgresql/15/bin/$tool.exe; done
# Configuration: the local database (shared_local: configuration cache, local settings) is the "meltavex" database
# of the local cluster above (Main port + 1, where the code's connection-string sources put it); every NNN_*/sql/local/*.sql
# is applied there, in part order. The same schema also goes to "meltavex_upstream" on that cluster, the cache of
# the upstream ConfigurationStore in the distribution tests.
runuser -u postgres -- psql -p 5433 -qtc "SELECT 1 FROM pg_database WHERE datname='meltavex_upstream'" | grep -q 1 ||
  runuser -u postgres -- createdb -p 5433 meltavex_upstream
for f in $(ls 0*/sql/local/*.sql 2>/dev/null | sort); do
  for db in "$MELTAVEX_DB" meltavex_upstream; do
    runuser -u postgres -- psql -p 5433 -q -v ON_ERROR_STOP=1 -d "$db" < "$f" >/dev/null
  done
done
