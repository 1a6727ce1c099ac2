#!/bin/sh
# Stand-in for a customer's Active Directory: a real Samba AD domain controller from
# Debian's packages. "start" provisions a scratch domain EXAMPLE.LAN on loopback, starts
# its LDAP server, waits until it answers and loads seed.ldif (beside this script);
# "stop" stops the server by the pid that "start" kept. Run it as root.
#   stubs/samba-ad.sh start | stop      (SAMBA_AD_DIR sets the scratch folder)
set -e
DIR=${SAMBA_AD_DIR:-/tmp/bulkadexport-samba}
HERE=$(cd "$(dirname "$0")" && pwd)
PASSWORD='Passw0rd!'

stop() {
    if [ -f "$DIR.pid" ]; then
        PID=$(cat "$DIR.pid")
        kill "$PID" 2>/dev/null || true
        while kill -0 "$PID" 2>/dev/null; do sleep 0.2; done
        rm -f "$DIR.pid"
    fi
}

case "$1" in
start)
    stop
    rm -rf "$DIR"
    samba-tool domain provision --targetdir="$DIR" --realm=EXAMPLE.LAN --domain=EXAMPLE \
        --server-role=dc --dns-backend=NONE --adminpass="$PASSWORD" \
        --option="interfaces=lo" --option="bind interfaces only=yes" >"$DIR.log" 2>&1
    samba -i -s "$DIR/etc/smb.conf" --option="server services=ldap" \
        --option="ldap server require strong auth=no" >>"$DIR.log" 2>&1 &
    echo $! >"$DIR.pid"
    TRIES=0
    until ldapsearch -x -H ldap://127.0.0.1 -s base -b "" >/dev/null 2>&1; do
        TRIES=$((TRIES + 1))
        if [ $TRIES -gt 300 ]; then echo "The directory server did not start; see $DIR.log" >&2; exit 1; fi
        sleep 0.2
    done
    ldapadd -x -H ldap://127.0.0.1 -D Administrator@example.lan -w "$PASSWORD" -f "$HERE/seed.ldif" >>"$DIR.log"
    ;;
stop)
    stop
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
