#!/usr/bin/env bash
# Builds the solution, then runs the tests in a network namespace that holds only loopback,
# beside the speed-test stand-in: the recorder pings and tests only this machine. Needs root.
set -euo pipefail
cd "$(dirname "$0")/.."
command -v ip >/dev/null || { apt-get update && apt-get install -y iproute2; }
dotnet build Uplink.sln
ns=uplink-test-$$
ip netns add "$ns"
trap 'ip netns del "$ns"' EXIT
ip netns exec "$ns" ip link set lo up
ip netns exec "$ns" env UPLINK_PING_HOSTS=127.0.0.1 UPLINK_DATA="$(mktemp -d)" \
    UPLINK_SPEED_SERVER=http://127.0.0.1:8765 bash -c '
  dotnet stubs/SpeedServer/bin/Debug/net10.0/SpeedServer.dll --urls http://127.0.0.1:8765 & server=$!
  trap "kill $server" EXIT
  until (echo > /dev/tcp/127.0.0.1/8765) 2>/dev/null; do sleep 0.2; done
  dotnet test tests/Uplink.Tests --no-build "$@"' tests "$@"
