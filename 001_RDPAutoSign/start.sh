#!/usr/bin/env bash
# Runs RDPAutoSign under mono-service, with the rdpsign.exe stand-in on PATH, until stopped.
# bash 001_RDPAutoSign/start.sh [folder of RDPAutoSign.exe and its .config]: without one it builds src/ and runs that.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
dir=${1:-$top/001_RDPAutoSign/src/bin/Debug/net48}
if [ -z "$1" ]; then
    dotnet build "$top/001_RDPAutoSign/src/RDPAutoSign.csproj" -nologo -v q
    dotnet build "$top/stubs/rdpsign/rdpsign.csproj" -nologo -v q
fi
chmod +x "$top/stubs/rdpsign/bin/rdpsign.exe"
mkdir -p "$(sed -n '/"watchfolder"/{n;s:.*<value>\(.*\)</value>.*:\1:p}' "$dir/RDPAutoSign.exe.config")"
export MONO_IOMAP=all PATH="$top/stubs/rdpsign/bin:$PATH"
exec mono-service --no-daemon -l:"$dir/rdpautosign.lock" "$dir/RDPAutoSign.exe"
