#!/bin/bash
# Stand-in for the update server's publishing side. Usage:
#   stubs/publish.sh <game folder> <version> <launcher exe> <served folder>
# Writes into the served folder version.json (the release list that Release.Parse reads),
# files/<sha256> for every game file and for the launcher, and ZensaRiaSetup.exe: the bundled
# installer that Payload.Open reads, the launcher with a zip of release.json, game/<path> and
# launcher/ZensaRiaOnline.exe appended, its offsets fixed by zip -A.
set -euo pipefail
game=$(cd "$1" && pwd); version=$2; launcher=$(realpath "$3"); out=$4
mkdir -p "$out/files"; out=$(cd "$out" && pwd)

launcher_sha=$(sha256sum "$launcher" | cut -d' ' -f1)
cp "$launcher" "$out/files/$launcher_sha"
entries=""
while IFS= read -r path; do
    sha=$(sha256sum "$game/$path" | cut -d' ' -f1)
    cp "$game/$path" "$out/files/$sha"
    entries+="${entries:+,}{\"path\":\"$path\",\"sha256\":\"$sha\",\"size\":$(stat -c %s "$game/$path")}"
done < <(cd "$game" && find . -type f | sed 's|^\./||' | LC_ALL=C sort)
manifest="{\"version\":\"$version\",\"launcher\":{\"sha256\":\"$launcher_sha\",\"size\":$(stat -c %s "$launcher")},\"files\":[$entries]}"

bundle=$(mktemp -d)
trap 'rm -rf "$bundle"' EXIT
printf '%s' "$manifest" > "$bundle/release.json"
mkdir -p "$bundle/launcher"
cp "$launcher" "$bundle/launcher/ZensaRiaOnline.exe"
cp -r "$game" "$bundle/game"
(cd "$bundle" && zip -qr payload.zip release.json game launcher)
cat "$launcher" "$bundle/payload.zip" > "$out/ZensaRiaSetup.exe"
zip -qA "$out/ZensaRiaSetup.exe"

printf '%s' "$manifest" > "$out/version.json.tmp"
mv "$out/version.json.tmp" "$out/version.json"
echo "published $version to $out"
