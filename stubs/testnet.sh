#!/usr/bin/env bash
# Test network for digiVitGui, a stand-in for the wired link to the units: network namespaces
# of the project's own that reach nothing else. Run as root (iproute2).
#   up [N]     PC namespace dvpc (pc 192.168.0.10/24, pc2 192.168.1.10/24 on a link with no
#              unit, server stand-in cloud.py on 127.0.0.1:8080) and N units (default 2) on pc's
#              link at 192.168.0.145, .146, ... (MAC 02:00:00:00:00:01, ...) running digivit.py;
#              logs in /tmp/dvrig
#   run CMD... runs CMD inside dvpc
#   down       stops the stand-ins and deletes the namespaces
set -e
here=$(cd "$(dirname "$0")" && pwd)
logs=/tmp/dvrig

down()
{
    for ns in $(ip netns list | awk '/^dv(br|pc|u[0-9]+)( |$)/ {print $1}'); do
        ip netns pids "$ns" | xargs -r kill
        ip netns del "$ns"
    done
}

# namespace, interface, address, bridge-side name, bridge (none: a link of its own)
link()
{
    ip -n "$1" link add name "$2" type veth peer name "$4" netns dvbr
    ip -n "$1" addr add "$3" dev "$2"
    ip -n "$1" link set "$2" up
    ip -n dvbr link set "$4" ${5:+master $5} up
}

case "$1" in
up)
    down
    mkdir -p "$logs"
    ip netns add dvbr
    ip -n dvbr link add name br0 type bridge
    ip -n dvbr link set br0 up
    ip netns add dvpc
    ip -n dvpc link set lo up
    link dvpc pc 192.168.0.10/24 pc br0
    ip -n dvpc link set pc address 00:05:1B:B1:46:73
    link dvpc pc2 192.168.1.10/24 pc2
    ip netns exec dvpc python3 "$here/cloud.py" 8080 > "$logs/cloud.log" 2>&1 &
    for i in $(seq 1 "${2:-2}"); do
        ip netns add "dvu$i"
        link "dvu$i" eth0 "192.168.0.$((144 + i))/24" "u$i" br0
        ip -n "dvu$i" link set eth0 address "02:00:00:00:00:$(printf %02X "$i")"
        ip netns exec "dvu$i" python3 "$here/digivit.py" eth0 > "$logs/dvu$i.log" 2>&1 &
    done
    sleep 1
    ;;
run)
    shift
    exec ip netns exec dvpc "$@"
    ;;
down)
    down
    ;;
*)
    echo "usage: $0 up [N] | run CMD... | down" >&2
    exit 2
    ;;
esac
