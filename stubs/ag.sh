#!/usr/bin/env bash
# Stand-in for the site network: two network namespaces joined by a veth pair, so that the
# bridge's discovery broadcast and the configurator's scan never touch this machine's network.
#   lnx-kopru: 198.51.100.1/24, loopback, default route on the veth (bridge, configurator, cloud stand-in)
#   lnx-panel: 198.51.100.20/24 and 198.51.100.21/24 on the peer, loopback (panel stand-ins)
# Kullanım: bash stubs/ag.sh kur | kaldir
set -e

case "$1" in
  kur)
    ip netns add lnx-kopru
    ip netns add lnx-panel
    ip link add lnx-k0 netns lnx-kopru type veth peer name lnx-p0 netns lnx-panel
    ip -n lnx-kopru link set lo up
    ip -n lnx-kopru addr add 198.51.100.1/24 dev lnx-k0
    ip -n lnx-kopru link set lnx-k0 up
    ip -n lnx-kopru route add default dev lnx-k0
    ip -n lnx-panel link set lo up
    ip -n lnx-panel addr add 198.51.100.20/24 dev lnx-p0
    ip -n lnx-panel addr add 198.51.100.21/24 dev lnx-p0
    ip -n lnx-panel link set lnx-p0 up
    ;;
  kaldir)
    # Deleting a namespace also deletes its end of the veth pair.
    ip netns del lnx-kopru 2>/dev/null || true
    ip netns del lnx-panel 2>/dev/null || true
    ;;
  *)
    echo "kullanım: $0 kur|kaldir" >&2
    exit 2
    ;;
esac
