#!/usr/bin/env bash
# Runs the network-sweep test (ScanTests.SweepFindsThePrinterOnTheTestSubnet) inside a network
# namespace of its own, so the sweep can never reach the machine's real network: a veth pair
# brsw0 (10.77.0.1/24) / brsw1 (10.77.0.2/24, 10.77.0.3/24), loopback up, sysfs remounted so
# that .NET sees the namespace's interfaces. Needs root, unshare and ip; run after the tests are
# built (it uses --no-build).
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 BRIRETO_SWEEP_NETNS=1
exec unshare --net --mount bash -euo pipefail -c '
  mount -t sysfs sysfs /sys
  ip link set lo up
  ip link add brsw0 type veth peer name brsw1
  ip addr add 10.77.0.1/24 dev brsw0
  ip addr add 10.77.0.2/24 dev brsw1
  ip addr add 10.77.0.3/24 dev brsw1
  ip link set brsw0 up
  ip link set brsw1 up
  dotnet test BRIRETO.Tests.csproj --no-build --filter "FullyQualifiedName~ScanTests.SweepFindsThePrinterOnTheTestSubnet" "$@"
' sweep-in-netns "$@"
