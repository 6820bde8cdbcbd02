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
