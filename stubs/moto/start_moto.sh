#!/usr/bin/env bash
# Starts moto's server, the stand-in for the AWS services (CloudWatch, Resource Groups Tagging, EC2, S3, STS), on
# 127.0.0.1 and seeds it (seed_moto.py). Prints an `export` line for AWS_ENDPOINT_URL: eval "$(stubs/moto/start_moto.sh)"
# Usage: start_moto.sh [PORT [REGION]]     (a free port when none is given; REGION defaults to us-east-1)
#        start_moto.sh stop PORT
# moto_server needs flask_cors: only that module, from Debian's python3-flask-cors, is put on PYTHONPATH.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

if [ "${1:-}" = stop ]; then
    pidfile=/tmp/moto-${2:?port}.pid
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
    rm -rf "$pidfile" "/tmp/moto-$2.pylib"
    exit 0
fi

port=${1:-$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')}
region=${2:-us-east-1}
pylib=/tmp/moto-$port.pylib
mkdir -p "$pylib"
ln -sfn /usr/lib/python3/dist-packages/flask_cors "$pylib/flask_cors"

PYTHONPATH="$pylib" nohup moto_server -H 127.0.0.1 -p "$port" > "/tmp/moto-$port.log" 2>&1 &
echo $! > "/tmp/moto-$port.pid"

for _ in $(seq 1 60); do
    if curl -s -o /dev/null "http://127.0.0.1:$port/moto-api/"; then
        echo "export AWS_ENDPOINT_URL=http://127.0.0.1:$port"
        python3 "$here/seed_moto.py" "http://127.0.0.1:$port" "$region" && exit 0
        kill "$(cat "/tmp/moto-$port.pid")"
        echo "seeding moto failed" >&2
        exit 1
    fi
    if ! kill -0 "$(cat "/tmp/moto-$port.pid")" 2>/dev/null; then
        break
    fi
    sleep 0.5
done
echo "moto did not start; see /tmp/moto-$port.log" >&2
cat "/tmp/moto-$port.log" >&2
exit 1
