#!/usr/bin/env bash
# Starts the launcher out/bundle/CalnoDex.Browser.exe under Wine, on Xvfb when there is no DISPLAY.
# Arguments pass through: none, --private, --settings, --windows-url <url>.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
bundle="$root/out/bundle"
sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo

[ -f "$bundle/CalnoDex.Browser.exe" ] || "$root/scripts/bundle.sh"

find_wine() { command -v wine64 || { [ -x /usr/lib/wine/wine64 ] && echo /usr/lib/wine/wine64; } || true; }
missing=()
[ -n "$(find_wine)" ] || missing+=(wine64)
command -v Xvfb >/dev/null || missing+=(xvfb)
command -v xauth >/dev/null || missing+=(xauth)
[ -f /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf ] || missing+=(fonts-dejavu-core)
if [ ${#missing[@]} -gt 0 ]; then
  $sudo apt-get update
  $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi
wine="$(find_wine)"

if [ -z "${DISPLAY:-}" ]; then
  n=99
  while [ -e "/tmp/.X$n-lock" ] || [ -e "/tmp/.X11-unix/X$n" ]; do n=$((n + 1)); done
  Xvfb ":$n" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
  xvfb=$!
  trap 'kill "$xvfb" 2>/dev/null || true' EXIT
  for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
  export DISPLAY=":$n"
  echo "Xvfb on DISPLAY=:$n (screenshot: DISPLAY=:$n import -window root shot.png)" >&2
fi

export WINEPREFIX="$root/out/wine" WINEDEBUG="${WINEDEBUG:--all}"
# .NET's W^X double mapping of jitted code crashes under Wine when dynamic methods are freed.
export DOTNET_EnableWriteXorExecute=0
if [ ! -f "$WINEPREFIX/system.reg" ]; then
  mkdir -p "$WINEPREFIX"
  WINEDLLOVERRIDES="mscoree,mshtml=" "$wine" wineboot -i >/dev/null 2>&1
  # No crash dialog from winedbg: an unhandled exception ends the launcher with an exit code.
  "$wine" reg add 'HKCU\Software\Wine\DllOverrides' /v winedbg.exe /d '' /f >/dev/null 2>&1
  # GDI+ under Wine finds neither Segoe UI nor its generic sans-serif: map both to DejaVu Sans.
  for font in "Segoe UI" "Microsoft Sans Serif"; do
    "$wine" reg add 'HKCU\Software\Wine\Fonts\Replacements' /v "$font" /d "DejaVu Sans" /f >/dev/null 2>&1
  done
fi

# Wine's Z: drive root is a link (to /), which the launcher's no-link rule refuses, as Windows would:
# the bundle runs from a plain folder of drive C:, as an installed copy does.
installed="$WINEPREFIX/drive_c/CalnoDexBrowser"
rm -rf "$installed"
cp -a "$bundle" "$installed"
"$wine" 'C:\CalnoDexBrowser\CalnoDex.Browser.exe' "$@"
