#!/usr/bin/env bash
# Builds the site, then starts the SQL Server stand-in (127.0.0.1:1433), fastcgi-mono-server4 (127.0.0.1:9001)
# and nginx (127.0.0.1:8080); Ctrl+C stops them all.
set -e
cd "$(dirname "$0")"
dotnet build src/discalculia_api
dotnet build stubs/SqlServer
mkdir -p .run
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 .run/Alunos_Discalculia.db src/discalculia_api/App_Data/Alunos_Discalculia.sql &
fastcgi-mono-server4 /applications=/:"$PWD/src/discalculia_api" /socket=tcp:127.0.0.1:9001 &
nginx -p "$PWD" -c "$PWD/nginx.conf" -e "$PWD/.run/nginx-error.log" &
echo "Back end on http://127.0.0.1:8080/ (Ctrl+C stops it)"
wait
