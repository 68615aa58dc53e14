#!/usr/bin/env bash
# Starts (hub.sh start) or stops (hub.sh stop) the hub stand-in on 127.0.0.1:443. It answers for the
# four host names the tracker calls, which are mapped to 127.0.0.1 in /etc/hosts, with a self-signed
# certificate that Mono trusts for this user (run the tracker with the same HOME); each checkout
# makes its own, with its own name, and the last one started is the one trusted. Its log, one line
# a request, is stubs/hub/run/hub.log.
set -e
cd "$(dirname "$0")"
names="portal.workhub.example www.workhub.example attendance.example www.worktracker.example"
# A hub started earlier is stopped first, so the port and the log belong to this one.
[ -f run/hub.pid ] && kill "$(cat run/hub.pid)" 2>/dev/null && sleep 1
rm -f run/hub.pid
[ "$1" = stop ] && exit 0
mkdir -p run
if [ ! -f run/hub.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=TeldeRel hub stand-in $(date +%s)" \
    -addext "subjectAltName=$(printf 'DNS:%s,' $names | sed 's/,$//')" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout run/hub.key -out run/hub.crt 2>/dev/null
fi
cert-sync --quiet --user run/hub.crt
grep -q " portal.workhub.example" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts
dotnet build -v q -nologo Hub.csproj >/dev/null
nohup dotnet bin/Debug/net10.0/Hub.dll --urls https://127.0.0.1:443 --Logging:LogLevel:Default=Warning \
  --Kestrel:Certificates:Default:Path=run/hub.crt --Kestrel:Certificates:Default:KeyPath=run/hub.key > run/hub.log 2>&1 &
echo $! > run/hub.pid
for i in $(seq 60); do
  curl -s -o /dev/null --cacert run/hub.crt https://portal.workhub.example/api/device-agent -d '{}' && exit 0
  sleep 1
done
echo "The hub stand-in did not answer; see stubs/hub/run/hub.log" >&2
exit 1
