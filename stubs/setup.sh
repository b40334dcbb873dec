#!/usr/bin/env bash
# Sets up and starts what the tests need on this machine: one self-signed certificate trusted by the
# system, the code's fixed hosts mapped to loopback, and the local servers and stand-ins.
# Run as root; safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export DEBIAN_FRONTEND=noninteractive
state=/etc/selvenex-stubs
tls=$state/tls

# Hosts the code names that the tests reach; each answers on 127.0.0.1.
hosts=(localhost
  imap.mail.us-east-1.awsapps.com imap.mail.us-west-2.awsapps.com imap.mail.eu-west-1.awsapps.com
  smtp.mail.us-east-1.awsapps.com smtp.mail.us-west-2.awsapps.com smtp.mail.eu-west-1.awsapps.com
  accounts.example mail-api.example mail-api.responders.example api.openai.com)

need=()
for tool in openssl update-ca-certificates; do command -v "$tool" >/dev/null || need+=(openssl ca-certificates); done
# PdfSharpCore renders PDFs only with an installed font.
[ -e /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf ] || need+=(fonts-dejavu-core)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  apt-get install -y -qq "${need[@]}" >/dev/null
fi

# One self-signed certificate (its own root, so the code's revocation check passes) for every host.
mkdir -p "$tls"
if [ ! -s "$tls/server.pfx" ]; then
  san="IP:127.0.0.1"
  for h in "${hosts[@]}"; do san="$san,DNS:$h"; done
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=SelveNex local test servers" \
    -keyout "$tls/server.key" -out "$tls/server.crt" \
    -addext "subjectAltName=$san" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey "$tls/server.key" -in "$tls/server.crt" -out "$tls/server.pfx"
  chmod 644 "$tls/server.key" "$tls/server.pfx"
fi
if ! cmp -s "$tls/server.crt" /usr/local/share/ca-certificates/selvenex-stubs.crt; then
  cp "$tls/server.crt" /usr/local/share/ca-certificates/selvenex-stubs.crt
  update-ca-certificates >/dev/null 2>&1
fi

# Map the fixed hosts to loopback (one managed line).
sed -i '/# selvenex-stubs$/d' /etc/hosts
echo "127.0.0.1 ${hosts[*]:1} # selvenex-stubs" >> /etc/hosts

# Mail servers: dovecot (IMAPS 127.0.0.1:993, POP3S 127.0.0.1:995) and postfix (submission with
# STARTTLS on 127.0.0.1:587, TLS on 127.0.0.1:465, SASL through dovecot, delivery over LMTP into
# the same mailboxes). Test users and passwords: stubs/mail/users. Both servers are (re)started
# here, no systemd.
need=()
for tool in dovecot:dovecot-imapd dovecot:dovecot-pop3d dovecot:dovecot-lmtpd postfix:postfix; do
  dpkg -s "${tool#*:}" >/dev/null 2>&1 || need+=("${tool#*:}")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
fi
id selvenex-mail >/dev/null 2>&1 ||
  useradd --system --user-group --home-dir /var/lib/selvenex-mail --shell /usr/sbin/nologin selvenex-mail
mkdir -p "$state/mail" "$state/postfix" /var/log/selvenex-stubs /var/lib/selvenex-mail \
  /var/spool/selvenex-postfix /var/lib/selvenex-postfix
install -m 644 "$here/mail/users" "$here/mail/dovecot.conf" "$state/mail/"
install -m 644 "$here/mail/postfix/main.cf" "$here/mail/postfix/master.cf" "$state/postfix/"
chown selvenex-mail:selvenex-mail /var/lib/selvenex-mail
chown postfix /var/lib/selvenex-postfix

# A package install may have started Debian's own dovecot, which would hold 993 and 995.
if [ -s /run/dovecot/master.pid ] && kill -0 "$(cat /run/dovecot/master.pid)" 2>/dev/null; then
  doveadm stop
  for _ in $(seq 50); do [ -e /run/dovecot/master.pid ] || break; sleep 0.1; done
fi
postfix -c "$state/postfix" stop >/dev/null 2>&1 || true
if [ -s /run/selvenex-dovecot/master.pid ] && kill -0 "$(cat /run/selvenex-dovecot/master.pid)" 2>/dev/null; then
  doveadm -c "$state/mail/dovecot.conf" stop
  for _ in $(seq 50); do [ -e /run/selvenex-dovecot/master.pid ] || break; sleep 0.1; done
fi
dovecot -c "$state/mail/dovecot.conf"
postfix -c "$state/postfix" set-permissions >/dev/null 2>&1
postfix -c "$state/postfix" start >/dev/null 2>&1
for port in 993 995 587 465; do
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
done

bash "$here/standins.sh"
