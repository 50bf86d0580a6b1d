#!/bin/sh
# Run as root: makes the two test hosts (network namespaces udpbcast and udpbcast-peer) when
# they are missing, builds outside them and runs the tests on udpbcast, so that no search
# broadcast leaves this machine.
set -e
cd "$(dirname "$0")/.."

if ! ip -n udpbcast link show veth-ub >/dev/null 2>&1
then
    ip netns del udpbcast 2>/dev/null || true
    ip netns del udpbcast-peer 2>/dev/null || true
    ip netns add udpbcast
    ip netns add udpbcast-peer
    ip link add veth-ub netns udpbcast type veth peer name veth-ubp netns udpbcast-peer
    for strHost in "udpbcast veth-ub 10.77.0.1" "udpbcast-peer veth-ubp 10.77.0.2"
    do
        set -- $strHost
        ip -n $1 link set lo up
        ip -n $1 addr add $3/24 dev $2
        ip -n $1 link set $2 up
        ip -n $1 route add default dev $2
    done
fi
mkdir -p /etc/netns/udpbcast
printf '127.0.0.1 localhost\n10.77.0.1 %s\n' "$(uname -n)" > /etc/netns/udpbcast/hosts

dotnet build tests/UdpBroadcast.Tests.csproj
dotnet build example/Example.csproj
ip netns exec udpbcast xvfb-run -a dotnet test tests/UdpBroadcast.Tests.csproj --no-build
