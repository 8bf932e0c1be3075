#!/usr/bin/env bash
# Builds the solution and runs its tests under Mono, installing what they need first.
set -euo pipefail
cd "$(dirname "$0")/.."

packages="mono-complete chrony rabbitmq-server"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi

# NTP server on 127.0.0.1 that serves its own clock and changes none.
pkill -x chronyd || true
while pgrep -x chronyd >/dev/null; do sleep 0.5; done
mkdir -p /run/chrony
printf 'local stratum 10\nallow 127.0.0.1\nbindaddress 127.0.0.1\ncmdport 0\n' > /run/chrony/lorrerix.conf
chronyd -x -f /run/chrony/lorrerix.conf

# RabbitMQ broker on 127.0.0.1 only (127.0.0.2 stands for a host without one), with the user that
# ReadRabbitMqSettings logs in with.
rabbitmqctl -q stop >/dev/null 2>&1 || true
RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 rabbitmq-server -detached
for i in $(seq 60); do
  rabbitmqctl -q await_startup >/dev/null 2>&1 && break
  sleep 2
done
rabbitmqctl -q delete_user collectorClient >/dev/null 2>&1 || true
rabbitmqctl -q add_user collectorClient '<RABBIT_MQ_PASSWORD>' >/dev/null
rabbitmqctl -q set_permissions -p / collectorClient '.*' '.*' '.*'

dotnet test LORRERIX.sln
