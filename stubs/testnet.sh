#!/usr/bin/env bash
# Private test network for scans (run as root): the namespace udpscan-scan runs COMMAND, joined by
# one veth pair to udpscan-dev, where the stand-in devices (stubs/FieldDevice) answer.
# Usage: stubs/testnet.sh [-d DEVICE]... COMMAND [ARGS...]; each -d is one device for one stand-in.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
devices=()
while [ "${1:-}" = -d ]; do devices+=("$2"); shift 2; done
export UDPSCAN_DEVNS=udpscan-dev UDPSCAN_IF=scan0 UDPSCAN_IP=10.54.0.1
clean() {
    for ns in udpscan-scan $UDPSCAN_DEVNS; do
        ip netns pids $ns 2>/dev/null | xargs -r kill
        ip netns del $ns 2>/dev/null || true
    done
}
clean
trap clean EXIT
ip netns add udpscan-scan
ip netns add $UDPSCAN_DEVNS
ip link add $UDPSCAN_IF netns udpscan-scan type veth peer name dev0 netns $UDPSCAN_DEVNS
ip -n udpscan-scan addr add $UDPSCAN_IP/24 dev $UDPSCAN_IF
ip -n $UDPSCAN_DEVNS addr add 10.54.0.2/24 dev dev0
ip -n udpscan-scan link set lo up
ip -n udpscan-scan link set $UDPSCAN_IF up
ip -n $UDPSCAN_DEVNS link set lo up
ip -n $UDPSCAN_DEVNS link set dev0 up
ip -n $UDPSCAN_DEVNS route add default dev dev0
if [ ${#devices[@]} -gt 0 ]; then
    coproc ip netns exec $UDPSCAN_DEVNS dotnet "$here/FieldDevice/bin/Debug/net10.0/FieldDevice.dll" "${devices[@]}"
    read -r -t 30 _ <&"${COPROC[0]}"
    disown
fi
ip netns exec udpscan-scan "$@"
