#!/usr/bin/env bash
# Starts the game-server stand-in (server.py) on 127.0.0.1:443, as root: points both of
# its host names at 127.0.0.1 in /etc/hosts, makes a local CA and a certificate for both
# names in stubs/out/server, has the system (and, through ca-certificates-mono, Mono)
# trust that CA, and starts the server in the background. stop.sh undoes the hosts lines.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/../out/server"
mkdir -p "$out"
hosts="osu.gameserver.example a.gameserver.example"
grep -q "# reprise stand-in" /etc/hosts || echo "127.0.0.1 $hosts # reprise stand-in" >> /etc/hosts
if [ ! -f "$out/ca.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Reprise stand-in CA" \
        -keyout "$out/ca.key" -out "$out/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=osu.gameserver.example" \
        -keyout "$out/server.key" -out "$out/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:osu.gameserver.example,DNS:a.gameserver.example\n' > "$out/san.ext"
    openssl x509 -req -in "$out/server.csr" -CA "$out/ca.crt" -CAkey "$out/ca.key" -CAcreateserial \
        -days 3650 -extfile "$out/san.ext" -out "$out/server.crt" 2>/dev/null
fi
cp "$out/ca.crt" /usr/local/share/ca-certificates/reprise-stand-in.crt
update-ca-certificates >/dev/null 2>&1
[ -f "$out/pid" ] && kill "$(cat "$out/pid")" 2>/dev/null || true
nohup python3 "$here/server.py" "$out/server.crt" "$out/server.key" > "$out/server.log" 2>&1 &
echo $! > "$out/pid"
sleep 1
kill -0 "$(cat "$out/pid")" && echo "game-server stand-in on https://127.0.0.1:443 (log: $out/server.log)"
