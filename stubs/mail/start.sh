#!/bin/bash
# Stand-in for the PEC provider and the SdI: a test CA and a certificate for localhost, Debian's
# dovecot for IMAP (993 TLS, 143 STARTTLS) and pecsdi.py for SMTP (465 TLS, 587 STARTTLS), which
# files each message and writes the PEC receipts and the SdI notifications into the mailboxes.
# Debian packages (installed here when missing): openssl ca-certificates ca-certificates-mono
# (cert-sync) dovecot-imapd python3-aiosmtpd. Run as root. Idempotent: what is already made or
# running is kept. State folder: $FATTURAPA_MAIL_DIR (default /tmp/fatturapa-mail).
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
STATE=${FATTURAPA_MAIL_DIR:-/tmp/fatturapa-mail}
IMAPS_PORT=${FATTURAPA_IMAPS_PORT:-993} IMAP_PORT=${FATTURAPA_IMAP_PORT:-143}
SMTPS_PORT=${FATTURAPA_SMTPS_PORT:-465} SUBMISSION_PORT=${FATTURAPA_SUBMISSION_PORT:-587}
USERS="fatture@pec.localhost:fatture-pec cliente@pec.localhost:cliente-pec sdi01@pec.fatturapa.it:sdi-pec"
CA="$STATE/ca" DC="$STATE/dovecot"
PACKAGES="openssl ca-certificates ca-certificates-mono dovecot-imapd python3-aiosmtpd"
if ! dpkg -s $PACKAGES >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $PACKAGES >/dev/null
fi
mkdir -p "$CA" "$DC/run" "$DC/state" "$STATE/mail"
chmod 755 "$STATE" "$STATE/mail"

# Test CA, a server certificate for localhost, and a certificate for the SdI's signatures.
if [ ! -s "$CA/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=FatturaPA test CA" \
    -keyout "$CA/ca.key" -out "$CA/ca.crt" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  rm -f "$CA/server.crt" "$CA/sdi.crt"
fi
issue() { # name subject extensions
  [ -s "$CA/$1.crt" ] && return
  openssl req -newkey rsa:2048 -nodes -subj "$2" -keyout "$CA/$1.key" -out "$CA/$1.csr" 2>/dev/null
  printf '%s\n' "$3" > "$CA/$1.ext"
  openssl x509 -req -in "$CA/$1.csr" -CA "$CA/ca.crt" -CAkey "$CA/ca.key" -CAcreateserial \
    -days 825 -extfile "$CA/$1.ext" -out "$CA/$1.crt" 2>/dev/null
}
issue server "/CN=localhost" "subjectAltName=DNS:localhost
extendedKeyUsage=serverAuth
keyUsage=critical,digitalSignature,keyEncipherment"
issue sdi "/CN=SdI test/O=Sistema di Interscambio (stand-in)" "keyUsage=critical,digitalSignature,nonRepudiation"
[ -s "$CA/dh.pem" ] || openssl genpkey -genparam -algorithm DH -pkeyopt dh_param:ffdhe2048 -out "$CA/dh.pem"
chmod 600 "$CA"/*.key

# Trust the CA in the system store and in Mono's store.
if ! cmp -s "$CA/ca.crt" /usr/local/share/ca-certificates/fatturapa-test-ca.crt; then
  cp "$CA/ca.crt" /usr/local/share/ca-certificates/fatturapa-test-ca.crt
  update-ca-certificates >/dev/null 2>&1
  rm -f "$STATE/mono-synced"
fi
if [ ! -e "$STATE/mono-synced" ]; then
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt && touch "$STATE/mono-synced"
fi

# Accounts: one Maildir each, owned by the mail user that dovecot reads them as.
: > "$DC/passwd.new"
for entry in $USERS; do
  user=${entry%%:*}
  mkdir -p "$STATE/mail/$user/Maildir/"{cur,new,tmp}
  echo "$user:{PLAIN}${entry#*:}:$(id -u mail):$(id -g mail)::$STATE/mail/$user::" >> "$DC/passwd.new"
done
mv "$DC/passwd.new" "$DC/passwd"
chown -R mail:mail "$STATE/mail"

LISTEN="127.0.0.1"
grep -q '^0\{31\}1 ' /proc/net/if_inet6 2>/dev/null && LISTEN="127.0.0.1, ::1"
cat > "$DC/dovecot.conf" <<EOF
base_dir = $DC/run
state_dir = $DC/state
log_path = $DC/dovecot.log
protocols = imap
listen = $LISTEN
ssl = required
ssl_cert = <$CA/server.crt
ssl_key = <$CA/server.key
ssl_dh = <$CA/dh.pem
ssl_min_protocol = TLSv1.2
disable_plaintext_auth = yes
auth_mechanisms = plain login
default_internal_user = dovecot
default_login_user = dovenull
first_valid_uid = $(id -u mail)
mail_location = maildir:~/Maildir
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $DC/passwd
}
userdb {
  driver = passwd-file
  args = username_format=%u $DC/passwd
}
namespace inbox {
  inbox = yes
}
service imap-login {
  inet_listener imap {
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = $IMAPS_PORT
    ssl = yes
  }
}
EOF

alive() { [ -s "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
if ! alive "$DC/run/master.pid"; then
  dovecot -c "$DC/dovecot.conf"
fi
if ! alive "$STATE/smtp.pid"; then
  FATTURAPA_MAIL_DIR="$STATE" FATTURAPA_SMTPS_PORT=$SMTPS_PORT FATTURAPA_SUBMISSION_PORT=$SUBMISSION_PORT \
    setsid /usr/bin/python3 "$HERE/pecsdi.py" >> "$STATE/smtp.log" 2>&1 < /dev/null &
  echo $! > "$STATE/smtp.pid"
fi

for port in $IMAPS_PORT $IMAP_PORT $SMTPS_PORT $SUBMISSION_PORT; do
  for _ in $(seq 100); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && continue 2
    sleep 0.1
  done
  echo "port $port does not answer; see $DC/dovecot.log and $STATE/smtp.log" >&2; exit 1
done
alive "$STATE/smtp.pid" || { echo "the SMTP server stopped; see $STATE/smtp.log" >&2; exit 1; }

cat > "$STATE/env" <<EOF
FATTURAPA_MAIL_DIR=$STATE
FATTURAPA_MAIL_HOST=localhost
FATTURAPA_MAIL_CA=$CA/ca.crt
FATTURAPA_IMAPS_PORT=$IMAPS_PORT
FATTURAPA_IMAP_PORT=$IMAP_PORT
FATTURAPA_SMTPS_PORT=$SMTPS_PORT
FATTURAPA_SUBMISSION_PORT=$SUBMISSION_PORT
FATTURAPA_MAIL_USERS="$USERS"
FATTURAPA_SDI_ADDRESS=sdi01@pec.fatturapa.it
EOF
echo "PEC/SdI stand-in on localhost: IMAP $IMAPS_PORT (TLS) $IMAP_PORT (STARTTLS), SMTP $SMTPS_PORT (TLS) $SUBMISSION_PORT (STARTTLS)"
echo "CA $CA/ca.crt; users (address:password): $USERS; SdI address sdi01@pec.fatturapa.it; settings in $STATE/env"
