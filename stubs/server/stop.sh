#!/usr/bin/env bash
# Stops the game-server stand-in and takes its lines back out of /etc/hosts.
here=$(cd "$(dirname "$0")" && pwd)
out="$here/../out/server"
[ -f "$out/pid" ] && kill "$(cat "$out/pid")" 2>/dev/null
rm -f "$out/pid"
# written back in place: /etc/hosts may be a mount that can't be replaced
grep -v "# reprise stand-in" /etc/hosts > "$out/hosts" || true
cat "$out/hosts" > /etc/hosts
echo "game-server stand-in stopped"
