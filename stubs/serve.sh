#!/bin/bash
# Stand-in for the download server: serves kz_skeleton.zip, holding the stand-in client
# and a few files in subfolders, at http://127.0.0.1:8090/kz_skeleton.zip until stopped.
set -e
dir=$(mktemp -d)
mcs -out:"$dir/口子编年史.exe" "$(dirname "$0")/KzClient.cs"
cd "$dir"
python3 - <<'PY'
import zipfile
with zipfile.ZipFile("kz_skeleton.zip", "w") as z:
    z.write("口子编年史.exe")
    z.writestr("Config/client.ini", "[client]\nlanguage=zh\n" * 40)
    z.writestr("Data/items.txt", "item\n" * 200)
PY
exec python3 -m http.server 8090 --bind 127.0.0.1
