#!/usr/bin/env bash
# Starts Installer & Updater Pro here: Mono under a display (Xvfb when there is none), the stand-ins
# of this folder on PATH and the web API stand-in on 127.0.0.1 (PORT, default 8765).
# First argument --no-winget: no winget anywhere, so the start offers to install it;
# --broken-winget: a winget.exe that cannot start, so the start offers to repair it.
# Other arguments go to the program, e.g. /auto for the scheduled run.
set -eu
here=$(cd "$(dirname "$0")" && pwd); root=$(dirname "$here")
port=${PORT:-8765}
bin=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$bin"' EXIT
for f in schtasks.exe explorer.exe powershell.exe winget.exe; do ln -s "$here/$f" "$bin/$f"; done
# Mono opens an address by looking for it as a program on PATH: each page leads to the browser stand-in
mkdir -p "$bin/http:/127.0.0.1:$port"
for page in register.html priser.html; do ln -s "$here/browser" "$bin/http:/127.0.0.1:$port/$page"; done
apps="${XDG_DATA_HOME:-$HOME/.local/share}/Microsoft/WindowsApps"
case "${1:-}" in
  --no-winget) rm -f "$bin/winget.exe" "$apps/winget.exe"; shift ;;
  --broken-winget) rm -f "$bin/winget.exe" "$apps/winget.exe"; shift
    printf '#!/bin/sh\necho "0x80073d54 : The process has no package identity." >&2\nexit 1\n' > "$bin/winget.exe"
    chmod +x "$bin/winget.exe" ;;
esac
python3 "$here/webapi.py" "$port" 2>"$bin/webapi.log" &
if [ -z "${DISPLAY:-}" ]; then Xvfb :97 -screen 0 1280x800x24 >/dev/null 2>&1 & export DISPLAY=:97; fi
dotnet build "$root/InstallerPro.csproj" -nologo -v q >/dev/null
export PATH="$bin:$PATH" MONO_IOMAP=all DRANONIA_SITE="http://127.0.0.1:$port/" DRANONIA_WINGET_RELEASE="http://127.0.0.1:$port/winget/"
mono "$root/bin/Debug/net48/InstallerPro.exe" "$@"
