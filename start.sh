#!/usr/bin/env bash
# Starts the service with what it needs: RabbitMQ, the MongoDB stand-in, the S3 stand-in when the
# settings ask for S3, then the host example with option -fi. Ctrl+C stops it all.
set -euo pipefail
cd "$(dirname "$0")"
export SKYLINE_CONFIG_DIR="${SKYLINE_CONFIG_DIR:-$PWD/src/Config}"

bash start-rabbitmq.sh
dotnet build stubs/ServiceHost -v q -nologo
dotnet build stubs/MongoServer -v q -nologo
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

dotnet stubs/MongoServer/bin/Debug/net10.0/MongoServer.dll &
pids+=($!)
if grep -Eq '"UseS3BackEnd" *: *"?true' "$SKYLINE_CONFIG_DIR/FileIngestion.json"; then
  (cd stubs/s3 && npm ci --silent)
  node stubs/s3/start.js &
  pids+=($!)
fi
sleep 1
dotnet stubs/ServiceHost/bin/Debug/net10.0/ServiceHost.dll -fi
