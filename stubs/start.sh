#!/usr/bin/env bash
# Starts DotaLink on this machine with its stand-ins, after `dotnet build -c Release DotaLink.csproj`:
# Xvfb when no display is set, the ZeroTier stand-in (which writes its token file), the cabinet
# stand-in on 127.0.0.1:$CABINET_PORT (default 8470) and netsh.exe on PATH, then the program under
# Mono with MONO_IOMAP=all. Without an argument it opens a room in the cabinet stand-in, prints the
# guest's code and starts the program with the host's link; with a code or link it starts the
# program with that (the second player). $ZEROTIER_OPTIONS go to stubs/zerotier.py. What it
# started is stopped when the program exits.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${CABINET_PORT:-8470}
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
wait_for() { for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return; sleep 0.1; done; echo "port $1 did not open" >&2; exit 1; }

if [ -z "${DISPLAY:-}" ]; then
  displayfile=$(mktemp)
  Xvfb -displayfd 5 -screen 0 1024x860x24 -nolisten tcp 5>"$displayfile" & pids+=($!)
  until [ -s "$displayfile" ]; do sleep 0.1; done
  export DISPLAY=:$(cat "$displayfile")
  rm -f "$displayfile"
fi
python3 "$root/stubs/zerotier.py" ${ZEROTIER_OPTIONS:-} & pids+=($!)
python3 "$root/stubs/cabinet.py" serve --port "$port" & pids+=($!)
wait_for 9993; wait_for "$port"

link=${1:-}
if [ -z "$link" ]; then
  room=$(python3 "$root/stubs/cabinet.py" open --title "${ROOM_TITLE:-Комната для DotA}")
  echo "Код для второго игрока: $(awk '/^guest-code/{print $2}' <<<"$room")"
  link=$(awk '/^host-link/{print $2}' <<<"$room")
fi
export PATH="$root/stubs:$PATH" DOTALINK_CABINET="http://127.0.0.1:$port/api/" MONO_IOMAP=all
echo "DotaLink on display $DISPLAY"
mono "$root/bin/Release/net48/DotaLink.exe" "$link"
