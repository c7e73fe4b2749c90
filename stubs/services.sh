#!/usr/bin/env bash
# Installs what is missing and starts the servers PelviFen talks to, all on 127.0.0.1.
# Safe to run twice: a server that already answers is left as it is.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
# moto_server, boto3 and smtpd come with the machine image's Python (pyenv)
[ -d /root/.pyenv/shims ] && PATH="/root/.pyenv/shims:$PATH"
logs=${PELVIFEN_LOGS:-/tmp/pelvifen}
mkdir -p "$logs"
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_port() { for _ in $(seq 1 60); do port_open "$1" && return 0; sleep 0.5; done; echo "services: nothing answers on port $1" >&2; return 1; }

# PostgreSQL (a new machine may have only the client): role and database pelvifen
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
pg_lsclusters -h | while read -r version cluster _; do pg_ctlcluster "$version" "$cluster" start >/dev/null 2>&1 || true; done
wait_port 5432
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='pelvifen'\"" | grep -q 1 \
  || su postgres -c "psql -c \"CREATE ROLE pelvifen LOGIN PASSWORD 'pelvifen'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='pelvifen'\"" | grep -q 1 \
  || su postgres -c "createdb -O pelvifen pelvifen"

# Redis
if ! command -v redis-server >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq redis-server >/dev/null
fi
port_open 6379 || redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --logfile "$logs/redis.log"
wait_port 6379

# S3 server (moto) standing in for MinIO, with the bucket pelvifen
if ! port_open 9000; then
  nohup moto_server -H 127.0.0.1 -p 9000 >"$logs/moto.log" 2>&1 &
fi
wait_port 9000
python3 - <<'PY'
import boto3
s3 = boto3.client("s3", endpoint_url="http://127.0.0.1:9000", region_name="us-east-1",
                  aws_access_key_id="minioadmin", aws_secret_access_key="minioadmin")
if "pelvifen" not in [b["Name"] for b in s3.list_buckets()["Buckets"]]:
    s3.create_bucket(Bucket="pelvifen")
PY

# SMTP server that prints each mail to its log
if ! port_open 2525; then
  nohup python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:2525 >"$logs/smtp.log" 2>&1 &
fi
wait_port 2525
# Stand-ins for the AI face service and the PayNoi gateway (stubs/StandIns)
if ! port_open 8000; then
  dotnet build "$here/StandIns/StandIns.csproj" -nologo -v q >"$logs/standins-build.log" 2>&1 \
    || { cat "$logs/standins-build.log"; exit 1; }
  (cd "$here/StandIns" && nohup dotnet run --no-build >"$logs/standins.log" 2>&1 &)
fi
wait_port 8000
echo "services: PostgreSQL 5432, Redis 6379, S3 9000, SMTP 2525, stand-ins 8000 running (logs in $logs)"
