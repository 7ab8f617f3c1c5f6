#!/usr/bin/env bash
# Runs the SolneRen example on this machine: builds it and the update-server stand-in, starts the stand-in on
# 127.0.0.1 with a copy of the sample data (one machine in the WMI repository, its ServerInfo files), runs the
# example against it in an English locale with http_proxy pointing at the stand-in, then stops the stand-in.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${UPDATE_SERVER_PORT:-18642}
for project in "$here/SolneRenExample.csproj" "$here/../../stubs/UpdateServer/UpdateServer.csproj"; do
    output=$(dotnet build -nologo -v q "$project" 2>&1) || { echo "$output"; exit 1; }
done

data=$(mktemp -d)
cp -r "$here/sample/." "$data"
mono "$here/../../stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe" "$data" "$port" &
server=$!
trap 'kill $server; rm -rf "$data"' EXIT
for _ in $(seq 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.2
done

cd "$here/bin/Debug/net48"
WMI_REPOSITORY="$data/wmi-repository.xml" LC_ALL=en_US.UTF-8 http_proxy="http://127.0.0.1:$port" mono SolneRenExample.exe
