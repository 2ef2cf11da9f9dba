#!/bin/bash
# Stand-in for the PEC provider and the SdI: stops the dovecot and the SMTP server that start.sh
# started (by their pid files). The state folder, with mailboxes and certificates, stays.
STATE=${FATTURAPA_MAIL_DIR:-/tmp/fatturapa-mail}
[ -s "$STATE/dovecot/run/master.pid" ] && dovecot -c "$STATE/dovecot/dovecot.conf" stop 2>/dev/null
if [ -s "$STATE/smtp.pid" ] && kill -0 "$(cat "$STATE/smtp.pid")" 2>/dev/null; then kill "$(cat "$STATE/smtp.pid")"; fi
rm -f "$STATE/smtp.pid"
echo "PEC/SdI stand-in stopped"
