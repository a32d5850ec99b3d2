#!/usr/bin/env bash
# Stand-in for an NFC reader: starts Debian's pcscd with the virtual reader of stubs/reader.conf.d,
# waits until it answers, runs CMD, stops that pcscd and exits with CMD's status.
# Usage: bash stubs/standin.sh CMD...
here=$(cd "$(dirname "$0")" && pwd)
pcscd -f -c "$here/reader.conf.d" >/dev/null 2>&1 &
pcscd=$!
for _ in $(seq 100); do
    python3 -c "import socket; socket.socket(socket.AF_UNIX).connect('/run/pcscd/pcscd.comm')" 2>/dev/null && break
    sleep 0.1
done
"$@"
status=$?
kill "$pcscd"
wait "$pcscd"
exit $status
