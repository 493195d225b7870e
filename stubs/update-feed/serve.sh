#!/usr/bin/env bash
# Stand-in for the release server behind UpdateClient.FeedUrl: publishes version.json and the
# installer stand-in (Setup/) on 127.0.0.1 with Python's http.server, until stopped.
# Usage: bash stubs/update-feed/serve.sh VERSION [PORT] [--wrong-sha]
# Then start the program with UPDATE_FEED_URL=http://127.0.0.1:PORT/version.json
set -euo pipefail
version=${1:?usage: serve.sh VERSION [PORT] [--wrong-sha]}
port=${2:-8765}
here=$(cd "$(dirname "$0")" && pwd)
feed=$(mktemp -d)
dotnet build "$here/Setup" -nologo -v quiet -o "$feed/build" >&2
cp "$feed/build/Seldenix-Setup.exe" "$feed/Seldenix-Setup.exe"
sha=$(sha256sum "$feed/Seldenix-Setup.exe" | cut -d' ' -f1)
[ "${3:-}" = "--wrong-sha" ] && sha=$(echo "$sha" | tr '0-9a-f' '1-9a-f0')
cat > "$feed/version.json" <<JSON
{
  "Product": "Warehouse 5.1",
  "Version": "$version",
  "Released": "$(date +%F)",
  "Notes": "Release $version from the local stand-in feed.",
  "Url": "http://127.0.0.1:$port/Seldenix-Setup.exe",
  "Sha256": "$sha",
  "Size": $(stat -c %s "$feed/Seldenix-Setup.exe")
}
JSON
echo "Feed: http://127.0.0.1:$port/version.json" >&2
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$feed"
