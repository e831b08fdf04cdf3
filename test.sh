#!/bin/sh
# Builds everything, starts the site on 127.0.0.1 (port $PORT, default 8089) and runs all tests.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8089}
./site.sh "$PORT"
trap './site.sh stop' EXIT
SHIPPING_AGENT_SITE=http://127.0.0.1:$PORT/ dotnet test ShippingAgent.sln
