#!/usr/bin/env bash
# Stand-in for the NORVAVAN update server, which cannot be had here. It packs a release folder into the zip
# that NorvavanUpdate downloads from /update/getupdate/NORVAVAN, and serves it on 127.0.0.1 with Python's http.server.
# Usage: serve.sh [release folder] [port]   (defaults: Norvavan's build output, 8080)
set -e
release=$(cd "${1:-$(dirname "$0")/../../Norvavan/bin/Debug/net48}" && pwd)
port=${2:-8080}
root=$(mktemp -d)
mkdir -p "$root/update/getupdate"
(cd "$release" && python3 -m zipfile -c "$root/update/getupdate/NORVAVAN" *)
echo "Serving $release as http://127.0.0.1:$port/update/getupdate/NORVAVAN"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root"
