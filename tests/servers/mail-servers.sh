#!/usr/bin/env bash
# Installs and starts the real mail servers the tests talk to, on 127.0.0.1 only: Dovecot (IMAP, 993 with TLS
# and 143 with STARTTLS) and Postfix (SMTP submission with AUTH through Dovecot, 465 with TLS and 587 with
# STARTTLS), delivering into Dovecot over LMTP. A certificate for `localhost` is made and added to the system's
# trust store, so the program's own certificate checks pass unchanged. Users: test@localhost and
# other@localhost, password "secret".
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if ! command -v dovecot >/dev/null || ! command -v postfix >/dev/null || [ ! -e /usr/lib/dovecot/lmtp ]; then
    apt-get update -qq
    apt-get install -y -qq dovecot-imapd dovecot-lmtpd postfix openssl ca-certificates >/dev/null
fi

key=/etc/ssl/private/obdevel-test.key
cert=/usr/local/share/ca-certificates/obdevel-test-localhost.crt
if [ ! -s "$cert" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$key" -out "$cert" 2>/dev/null
    update-ca-certificates >/dev/null
fi

id vmail >/dev/null 2>&1 || useradd -r -d /var/mail/vhosts -s /usr/sbin/nologin vmail
mkdir -p /var/mail/vhosts && chown vmail:vmail /var/mail/vhosts

cat > /etc/dovecot/obdevel-users <<'USERS'
test@localhost:{PLAIN}secret
other@localhost:{PLAIN}secret
USERS
cat > /etc/dovecot/dovecot.conf <<CONF
protocols = imap lmtp
listen = 127.0.0.1
ssl = required
ssl_cert = <$cert
ssl_key = <$key
auth_mechanisms = plain login
mail_location = maildir:/var/mail/vhosts/%d/%n
log_path = /var/log/dovecot.log
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u /etc/dovecot/obdevel-users
}
userdb {
  driver = static
  args = uid=vmail gid=vmail home=/var/mail/vhosts/%d/%n
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Drafts {
    special_use = \Drafts
    auto = subscribe
  }
  mailbox Sent {
    special_use = \Sent
    auto = subscribe
  }
  mailbox Trash {
    special_use = \Trash
    auto = subscribe
  }
  mailbox Junk {
    special_use = \Junk
    auto = subscribe
  }
  mailbox Archive {
    special_use = \Archive
    auto = subscribe
  }
}
service imap-login {
  inet_listener imap {
    port = 143
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
service lmtp {
  unix_listener /var/spool/postfix/private/dovecot-lmtp {
    mode = 0600
    user = postfix
    group = postfix
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
CONF

postconf -e "myhostname = localhost" "mydestination =" "inet_interfaces = loopback-only" "inet_protocols = ipv4" \
    "virtual_mailbox_domains = localhost" "virtual_transport = lmtp:unix:private/dovecot-lmtp" \
    "smtpd_tls_cert_file = $cert" "smtpd_tls_key_file = $key" "smtpd_tls_security_level = may" \
    "smtpd_sasl_type = dovecot" "smtpd_sasl_path = private/auth" \
    "smtpd_recipient_restrictions = permit_sasl_authenticated, reject_unauth_destination" \
    "maillog_file = /var/log/postfix.log" "compatibility_level = 3.6"
postconf -M "submission/inet=submission inet n - n - - smtpd" "smtps/inet=smtps inet n - n - - smtpd"
for service in submission smtps; do
    postconf -P "$service/inet/smtpd_sasl_auth_enable=yes" "$service/inet/smtpd_client_restrictions=permit_sasl_authenticated,reject"
done
postconf -P "submission/inet/smtpd_tls_security_level=encrypt" "smtps/inet/smtpd_tls_wrappermode=yes"

doveadm stop >/dev/null 2>&1 || true
postfix stop >/dev/null 2>&1 || true
sleep 1
dovecot </dev/null >/dev/null 2>&1
postfix start </dev/null >/dev/null 2>&1
for port in 993 465 587; do
    for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
echo "mail servers: IMAP 993/143, SMTP 465/587 on 127.0.0.1"
