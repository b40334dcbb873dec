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
bash "$here/standins.sh"
