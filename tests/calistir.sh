#!/usr/bin/env bash
# Builds CaldeTra and runs its tests on Debian, as root: installs what is missing first.
set -euo pipefail
cd "$(dirname "$0")/.."

eksik=""
for paket in mono-devel xvfb xauth ca-certificates-mono openssl; do
    dpkg -s "$paket" >/dev/null 2>&1 || eksik="$eksik $paket"
done
if [ -n "$eksik" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $eksik
fi

# The site's names point at this machine, where the tests serve https with a certificate that
# the system (and Mono through ca-certificates-mono) trusts. Mono reads the PFX only in this form.
grep -qw www.caldetra.example /etc/hosts || echo "127.0.0.1 www.caldetra.example caldetra.example" >> /etc/hosts
klasor=/usr/local/share/caldetra-test
if [ ! -f "$klasor/site.pfx" ] || [ ! -f /usr/local/share/ca-certificates/caldetra-test.crt ]; then
    mkdir -p "$klasor"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=www.caldetra.example" \
        -addext "subjectAltName=DNS:www.caldetra.example,DNS:caldetra.example" \
        -keyout "$klasor/site.key" -out "$klasor/site.crt" 2>/dev/null
    openssl pkcs12 -export -in "$klasor/site.crt" -inkey "$klasor/site.key" -out "$klasor/site.pfx" -passout pass: \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
    cp "$klasor/site.crt" /usr/local/share/ca-certificates/caldetra-test.crt
    update-ca-certificates >/dev/null
fi

# -noreset: the X server must not reset when the start test's copy, its only client, exits.
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" dotnet test tests/CaldeTra.Tests
