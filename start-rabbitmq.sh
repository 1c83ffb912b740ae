#!/usr/bin/env bash
# Installs RabbitMQ from Debian's packages when it is missing and starts it when it is not running.
set -euo pipefail
if ! command -v rabbitmq-server >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rabbitmq-server >/dev/null
fi
if ! rabbitmqctl status >/dev/null 2>&1; then
  rabbitmq-server -detached
fi
for _ in $(seq 60); do
  rabbitmqctl await_startup >/dev/null 2>&1 && exit 0
  sleep 2
done
echo "RabbitMQ did not start" >&2
exit 1
