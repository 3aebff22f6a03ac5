#!/bin/bash
# Starts MitaRio.exe as a user does, with the stand-ins of this folder (see README.md), under Xvfb
# unless DISPLAY is set. Point HOME at a temp folder first: the install goes under it.
#   stubs/start.sh               install by download: a closed first mirror, then the stub mirror
#   stubs/start.sh --local       install from the packages and the application stand-in beside MitaRio.exe
#   stubs/start.sh --uninstall   the uninstaller
set -e
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
stubs=$(cd "$(dirname "$0")" && pwd)
dotnet build -v q -nologo "$stubs/../src" >/dev/null
dotnet build -v q -nologo "$stubs/ZalneRel_CAD" >/dev/null
run=$(mktemp -d)
cp "$stubs"/../src/bin/Debug/net48/MitaRio.exe* "$run"
export PATH="$stubs:$PATH"
case "$1" in
--local)
    shift
    python3 "$stubs/make_packages.py" "$run"
    cp "$stubs/ZalneRel_CAD/bin/Debug/net48/ZalneRel_CAD.exe" "$run" ;;
--uninstall) ;;
*)
    mirror=$(mktemp -d)
    python3 "$stubs/make_packages.py" "$mirror"
    cp "$stubs/ZalneRel_CAD/bin/Debug/net48/ZalneRel_CAD.exe" "$mirror"
    port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
    python3 -m http.server "$port" --bind 127.0.0.1 --directory "$mirror" &
    trap "kill $!" EXIT
    until python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/')" 2>/dev/null; do sleep 0.2; done
    export MITARIO_MIRRORS="http://127.0.0.1:1;http://127.0.0.1:$port" ;;
esac
mono "$run/MitaRio.exe" "$@"
