#!/bin/bash
# Runs the given command inside the network namespace that `unshare -n` made for it:
# loopback up and a veth pair with both ends inside, so a UDP broadcast has a route
# that never leaves the sandbox.
set -e
ip link set lo up
ip link add ctf0 type veth peer name ctf1
ip addr add 10.231.0.1/24 broadcast 10.231.0.255 dev ctf0
ip addr add 10.231.0.2/24 broadcast 10.231.0.255 dev ctf1
ip link set ctf0 up
ip link set ctf1 up
exec "$@"
