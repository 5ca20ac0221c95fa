#!/bin/sh
# Start command (make run): starts the member/update server stand-in on 127.0.0.1 unless it already
# runs, points the program at it and runs out/TrayDock.exe with the given arguments.
# TRAYDOCK_RELEASE=1.51 publishes the built exe as that version (update manifest and package).
here=$(cd "$(dirname "$0")/.." && pwd)
port=${TRAYDOCK_PORT:-8765}
if ! python3 -c "import socket,sys; socket.create_connection(('127.0.0.1',$port),1)" 2>/dev/null; then
    rel=""; [ -n "$TRAYDOCK_RELEASE" ] && rel="--release $TRAYDOCK_RELEASE --package $here/out/TrayDock.exe"
    python3 "$here/stubs/server.py" --port "$port" --files "$here/out/update" --data "$here/out/members.json" $rel > "$here/out/server.log" 2>&1 &
    for i in 1 2 3 4 5 6 7 8 9 10; do grep -q listening "$here/out/server.log" 2>/dev/null && break; sleep 0.3; done
fi
export TRAYDOCK_MEMBER_URL="http://127.0.0.1:$port/api/traydock"
cfg="$here/out/data/config.json"
if [ ! -f "$cfg" ]; then
    mkdir -p "$here/out/data"
    printf '{"Categories":[{"Name":"常用"}],"UpdateUrl":"http://127.0.0.1:%s/update/latest.json"}\n' "$port" > "$cfg"
fi
# Windows always has the per-user Run key that AutoStart writes to
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
exec mono "$here/out/TrayDock.exe" "$@"
