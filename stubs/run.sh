#!/usr/bin/env bash
# Stand-in for the internet FenviRa runs on. Usage: stubs/run.sh COMMAND [ARGS...]
# Builds two network namespaces joined by a veth pair: "net" holds the fixed addresses the runner calls and the stub
# server on port 443, "client" runs COMMAND. Both use stubs/hosts (or $STUB_HOSTS) as /etc/hosts, and COMMAND trusts
# a self-signed certificate for all their names through SSL_CERT_FILE. Nothing run here can leave this machine.
# Needs root, iproute2 and openssl; exits with COMMAND's exit code.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
hosts=${STUB_HOSTS:-$here/hosts}
net=fenvira-$$-net
client=fenvira-$$-client
work=$(mktemp -d)
server=

cleanup() {
    if [ -n "$server" ]; then kill "$server" 2>/dev/null && wait "$server" 2>/dev/null || true; fi
    ip netns del "$client" 2>/dev/null || true
    ip netns del "$net" 2>/dev/null || true
    rm -rf "$work" "/etc/netns/$client" "/etc/netns/$net"
}
trap cleanup EXIT
# Ctrl+C is for COMMAND: the script goes on to clean up and pass on its exit code.
trap : INT

if [ -z "${STUB_REPORTS:-}" ]; then
    STUB_REPORTS=$(mktemp -d /tmp/fenvira-reports.XXXXXX)
    echo "stubs: uploaded reports go to $STUB_REPORTS" >&2
fi
export STUB_REPORTS

for ns in "$net" "$client"; do
    ip netns add "$ns"
    mkdir -p "/etc/netns/$ns"
    cp "$hosts" "/etc/netns/$ns/hosts"
    # Names missing from the hosts file fail at once instead of asking the machine's own resolver.
    echo "nameserver 198.51.100.1" > "/etc/netns/$ns/resolv.conf"
    ip -n "$ns" link set lo up
done
ip link add eth0 netns "$client" type veth peer name eth0 netns "$net"
ip -n "$net" addr add 198.51.100.1/24 dev eth0
for address in 203.0.113.10 203.0.113.20 203.0.113.30 1.1.1.1; do ip -n "$net" addr add "$address/32" dev lo; done
ip -n "$client" addr add 198.51.100.7/24 dev eth0
ip -n "$net" link set eth0 up
ip -n "$client" link set eth0 up
ip -n "$client" route add default via 198.51.100.1

names=$(awk '!/^#/ { for (i = 2; i <= NF; i++) printf "DNS:%s,", $i }' "$hosts")
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=FenviRa stand-in" -addext "subjectAltName=${names}IP:1.1.1.1" \
    -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null

[ -f "$here/bin/Debug/net10.0/Stubs.dll" ] || dotnet build "$here/Stubs.csproj" -nologo -v quiet >&2
# setsid keeps the terminal's Ctrl+C from the server, so a stopped run can still upload its report.
ASPNETCORE_URLS=https://0.0.0.0:443 Logging__LogLevel__Default=Warning \
    ASPNETCORE_Kestrel__Certificates__Default__Path="$work/cert.pem" ASPNETCORE_Kestrel__Certificates__Default__KeyPath="$work/key.pem" \
    setsid ip netns exec "$net" dotnet "$here/bin/Debug/net10.0/Stubs.dll" --contentRoot "$here" > "$work/server.log" 2>&1 &
server=$!
# Ready when the server answers and the client's link reports itself up (the program reads that state).
for _ in $(seq 100); do
    ip -n "$client" link show eth0 | grep -q "state UP" && ip netns exec "$client" bash -c 'echo > /dev/tcp/203.0.113.10/443' 2>/dev/null && break
    kill -0 "$server" 2>/dev/null || { cat "$work/server.log" >&2; exit 1; }
    sleep 0.3
done

status=0
ip netns exec "$client" env SSL_CERT_FILE="$work/cert.pem" "$@" || status=$?
exit "$status"
