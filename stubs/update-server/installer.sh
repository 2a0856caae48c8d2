#!/bin/sh
# Stand-in (e) installer: the program starts it after checking its SHA-256. It installs nothing;
# it only records that it ran, in the program's data folder.
dir="${XDG_DATA_HOME:-$HOME/.local/share}/StreamTag"
mkdir -p "$dir" && echo "StreamTag update installer ran at $(date -u +%FT%TZ)" >> "$dir/installer-ran.txt"
