#!/usr/bin/env bash
# Starts, as root, what stands in here for the hosts that IIS Cert Manager talks to (see README). Idempotent.
# - pebble, a test ACME server (Debian's package), on https://localhost:14000/dir, with an EAB key for the ZeroSSL path;
# - a test address (198.51.100.1) on a veth pair whose other end sits in the network namespace iiscm;
# - the sample host names in /etc/hosts, pointing at that address;
# - the sample site's folder served on that address's port 80, the part of IIS that serves files;
# - when missing: the IIS stand-in's applicationHost.config with the sample site, and the sample settings.
set -euo pipefail

root=${IIS_STUB_ROOT:-/var/lib/iis-stub}
address=198.51.100.1
site="$root/sites/sample"
settings=/usr/share/IisCertManager/settings.json
mkdir -p "$root/pebble" "$site" "$(dirname "$settings")"

if ! command -v pebble >/dev/null || ! command -v openssl >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq pebble openssl ca-certificates iproute2 >/dev/null
fi

cd "$root/pebble"
if [ ! -f cert.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/CN=IIS Cert Manager test CA" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -keyout key.pem -out cert.csr -subj "/CN=localhost" 2>/dev/null
    printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\n' > san.ext
    openssl x509 -req -in cert.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile san.ext -out cert.pem 2>/dev/null
fi
if ! cmp -s ca.pem /usr/local/share/ca-certificates/iiscm-test-ca.crt; then
    cp ca.pem /usr/local/share/ca-certificates/iiscm-test-ca.crt
    update-ca-certificates >/dev/null
fi
cat > pebble.json <<JSON
{
  "pebble": {
    "listenAddress": "127.0.0.1:14000",
    "managementListenAddress": "127.0.0.1:15000",
    "certificate": "$root/pebble/cert.pem",
    "privateKey": "$root/pebble/key.pem",
    "httpPort": 80,
    "tlsPort": 5001,
    "ocspResponderURL": "",
    "externalAccountBindingRequired": false,
    "externalAccountMACKeys": { "iiscm-zerossl": "3kbs5Ye3h03A4Wy6INMFDWA3wuq0HoO3BIcrq7koLBY" }
  }
}
JSON
if ! pgrep -f "pebble -config" >/dev/null; then
    PEBBLE_VA_NOSLEEP=1 PEBBLE_WFE_NONCEREJECT=0 setsid pebble -config "$root/pebble/pebble.json" > pebble.log 2>&1 < /dev/null &
fi

if ! ip link show iiscm0 >/dev/null 2>&1; then
    ip netns add iiscm 2>/dev/null || true
    ip link add iiscm0 type veth peer name iiscm1
    ip link set iiscm1 netns iiscm
    ip netns exec iiscm ip link set iiscm1 up
    ip addr add "$address/30" dev iiscm0
    ip link set iiscm0 up
fi
grep -q " iiscm.test " /etc/hosts || echo "$address iiscm.test www.iiscm.test " >> /etc/hosts

[ -f "$site/index.html" ] || echo "<h1>IIS Cert Manager sample site</h1>" > "$site/index.html"
if ! pgrep -f "http.server 80 --bind $address" >/dev/null; then
    setsid python3 -m http.server 80 --bind "$address" --directory "$site" > "$root/site.log" 2>&1 < /dev/null &
fi

[ -f "$root/applicationHost.config" ] || cat > "$root/applicationHost.config" <<XML
<configuration>
  <system.applicationHost>
    <sites>
      <site name="Sample site" id="1">
        <application path="/">
          <virtualDirectory path="/" physicalPath="$site" />
        </application>
        <bindings>
          <binding protocol="http" bindingInformation="*:80:iiscm.test" />
        </bindings>
      </site>
    </sites>
  </system.applicationHost>
</configuration>
XML
[ -f "$settings" ] || cat > "$settings" <<JSON
{
  "ContactEmail": "admin@iiscm.test",
  "AcmeDirectoryUrl": "https://localhost:14000/dir",
  "Domains": { "iiscm.test": { "Provider": "LetsEncrypt", "AutoRenew": true } }
}
JSON

for port in 127.0.0.1:14000 "$address:80"; do
    timeout 30 bash -c "until (exec 3<>/dev/tcp/${port%:*}/${port##*:}) 2>/dev/null; do sleep 0.2; done"
done
echo "Stand-in hosts ready: IIS_STUB_ROOT=$root, ACME directory https://localhost:14000/dir, sample site http://iiscm.test/"
