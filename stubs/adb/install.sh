#!/bin/sh
# Installs the adb/fastboot stand-in (adbtv.py, stands in for Android SDK Platform-Tools) where
# ADB Lab looks for Platform-Tools: DIR/adb.exe and DIR/fastboot.exe (default: the program's own
# download folder ~/.config/SmartCloneCS/adb). Remove it with: rm -r DIR
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${1:-$HOME/.config/SmartCloneCS/adb}
mkdir -p "$dir"
for t in adb.exe fastboot.exe; do cp "$here/adbtv.py" "$dir/$t"; chmod +x "$dir/$t"; done
cp "$here/tv.json" "$dir/tv.json"
echo "$dir"
