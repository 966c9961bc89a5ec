#!/usr/bin/env bash
# Lays out the Windows x64 bundle in out/bundle: launcher, signing-host/, extension/, the Chromium
# stand-in chromium/chrome.exe (stubs/chrome), product-runtime.json and browser-manifest.json.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
out="$root/out/bundle"
sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo

if ! command -v x86_64-w64-mingw32-gcc >/dev/null; then
  $sudo apt-get update
  $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y gcc-mingw-w64-x86-64
fi

rm -rf "$out"
mkdir -p "$out/chromium"
dotnet publish "$root/src/CalnoDex.BrowserLauncher/CalnoDex.Browser.csproj" -c Release -r win-x64 --self-contained -o "$out"
dotnet publish "$root/src/CalnoDex.SigningHost/CalnoDex.SigningHost.csproj" -c Release -r win-x64 --self-contained -o "$out/signing-host"
cp -R "$root/extension" "$out/extension"
printf '%s\n' '{"schemaVersion":1,"buildFlavor":"chromium-upstream","channel":"snapshot","bundledTools":true}' > "$out/product-runtime.json"
x86_64-w64-mingw32-gcc -O2 -s -municode -mwindows -Wl,--no-insert-timestamp \
  -o "$out/chromium/chrome.exe" "$root/stubs/chrome/chrome.c"

python3 - "$out" <<'PY'
import hashlib, json, os, sys
root, revision = sys.argv[1], "1000000"
sha = lambda p: hashlib.sha256(open(p, "rb").read()).hexdigest()
files = []
for top in ("chromium", "extension", "signing-host"):
    for folder, _, names in sorted(os.walk(os.path.join(root, top))):
        for name in sorted(names):
            path = os.path.join(folder, name)
            files.append({"name": os.path.relpath(path, root).replace(os.sep, "/"), "sha256": sha(path), "size": os.path.getsize(path)})
manifest = {"version": "120.0.0.0", "revision": revision,
            "sourceUrl": f"https://storage.googleapis.com/chromium-browser-snapshots/Win_x64/{revision}/chrome-win.zip",
            "archiveSha256": sha(os.path.join(root, "chromium", "chrome.exe")), "files": files}
with open(os.path.join(root, "browser-manifest.json"), "w") as f: json.dump(manifest, f, indent=2)
print(f"browser-manifest.json: {len(files)} files")
PY
echo "Bundle ready: $out"
