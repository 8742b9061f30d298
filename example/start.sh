#!/usr/bin/env bash
# Starts the example: PostgreSQL with the schema, the service built into Service/bin, and
# fastcgi-mono-server4 behind nginx on the address that nginx.conf names. Both stay running.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cd "$here"

pg_ctlcluster 15 main start > /dev/null 2>&1 || true
until pg_isready -q -h 127.0.0.1; do sleep 1; done
su postgres -c "psql -q" <<'SQL'
SELECT 'CREATE ROLE peltanix LOGIN PASSWORD ''peltanix''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'peltanix')\gexec
SELECT 'CREATE DATABASE peltanix OWNER peltanix' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'peltanix')\gexec
SQL
export PGPASSWORD=peltanix PGOPTIONS="-c client_min_messages=warning"
psql -q -h 127.0.0.1 -U peltanix peltanix -f ../src/CommonBLL.sql
# The performance switch is cached for an hour by the host, so it is set before the first call.
psql -q -h 127.0.0.1 -U peltanix peltanix -c "INSERT INTO performance_logging_settings VALUES ('EXAMPLE', 'WCF', true) ON CONFLICT DO NOTHING"

dotnet build -v q -nologo Service/Example.Service.csproj
dotnet build -v q -nologo Client/Example.Client.csproj

mkdir -p run Service/Logs
printf 'greeter:%s\n' "$(openssl passwd -apr1 greeter-password)" > run/users
fastcgi=$(sed -n 's/.*fastcgi_pass \(.*\);/\1/p' nginx.conf)
site=$(sed -n 's/.*listen \(.*\);/\1/p' nginx.conf)
if [ -f run/fastcgi.pid ]; then kill "$(cat run/fastcgi.pid)" 2>/dev/null || true; fi
if [ -f run/nginx.pid ]; then kill "$(cat run/nginx.pid)" 2>/dev/null || true; sleep 1; fi
cd Service
nohup fastcgi-mono-server4 /applications=/:"$here/Service/" /socket=tcp:"$fastcgi" > ../run/fastcgi.log 2>&1 &
echo $! > ../run/fastcgi.pid
cd ..
for try in $(seq 60); do (echo > "/dev/tcp/${fastcgi/://}") 2> /dev/null && break; sleep 1; done
nginx -p "$here/" -c nginx.conf

echo "The example service answers at http://$site/Greeter.svc (user greeter, password greeter-password)."
echo "Call it:  mono example/Client/bin/Example.Client.exe greeter greeter-password Ada EXAMPLE"
echo "Stop it:  kill \$(cat example/run/fastcgi.pid) \$(cat example/run/nginx.pid)"
