#!/bin/bash
# Starts the launcher against the stand-ins. Usage: stubs/start.sh [launcher switches]
# Builds the launcher and the tunnel and client stand-ins, makes a demo game folder (a few files,
# one of 20 MiB), publishes it with publish.sh, starts nginx on 127.0.0.1:8790 and runs the
# launcher under Mono; the nginx it started is stopped when the launcher exits.
# Environment:
#   ZENSARIA_HOME    install folder; a new empty folder when unset. When it holds VelraTor.exe,
#                    that installed launcher is run, otherwise the freshly built one.
#   RELEASE_VERSION  version to build and publish (default 1.0.42); another version gives a
#                    changed launcher and changed game files.
#   OFFLINE=1        publish, but leave the update server stopped.
#   BUNDLED=1        run the bundled installer (launcher with zip payload) instead of the build.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.run
version=${RELEASE_VERSION:-1.0.42}

dotnet build "$root/ZensaRiaOnline.csproj" -nologo -v q -p:Version="$version"
launcher=$root/bin/Debug/net48/ZensaRiaOnline.exe
game=$run/game
rm -rf "$game"
mkdir -p "$game/stunnel" "$game/client" "$game/data" "$run/tmp"
mcs -nologo -out:"$game/stunnel/tstunnel.exe" "$root/stubs/Tunnel.cs"
mcs -nologo -out:"$game/client/ZensaRia.exe" "$root/stubs/Client.cs"
printf '; demo tunnel configuration for release %s\n' "$version" > "$game/stunnel/zensaria.conf"
printf '%s\n' "$version" > "$game/data/version.txt"
yes "ZensaRia demo data $version" | head -c 20971520 > "$game/data/world.pak" || true
"$root/stubs/publish.sh" "$game" "$version" "$launcher" "$run/www"

if [ "${OFFLINE:-}" != 1 ]; then
    nginx=(nginx -p "$run/" -c "$root/stubs/nginx.conf" -e "$run/nginx-error.log")
    "${nginx[@]}"
    trap '"${nginx[@]}" -s stop' EXIT
fi

export ZENSARIA_HOME=${ZENSARIA_HOME:-$(mktemp -d /tmp/zensaria-home.XXXXXX)}
export ZENSARIA_UPDATE_URL=http://127.0.0.1:8790/
export MONO_IOMAP=all
export PATH=$root/stubs/bin:$PATH
program=$launcher
if [ -f "$ZENSARIA_HOME/VelraTor.exe" ]; then program=$ZENSARIA_HOME/VelraTor.exe
elif [ "${BUNDLED:-}" = 1 ]; then program=$run/www/ZensaRiaSetup.exe; fi
echo "home: $ZENSARIA_HOME"
echo "running: mono $program $*"
set +e
wait_all=(python3 "$root/stubs/wait-all.py" mono "$program" "$@")
# -noreset: Xvfb would reset when the installer or a self-update exits, and the launcher it
# restarted could then find no display.
if [ -n "${DISPLAY:-}" ]; then "${wait_all[@]}"
else xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" "${wait_all[@]}"; fi
code=$?
echo "launcher exit code: $code"
exit $code
