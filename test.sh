#!/usr/bin/env bash
# Builds, starts the SQL Server stand-in on a fresh database with the schema, runs the tests, stops the stand-in.
set -e
cd "$(dirname "$0")"
dotnet build stubs/SqlServer
mkdir -p .run
rm -f .run/test.db
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 .run/test.db src/discalculia_api/App_Data/Alunos_Discalculia.sql &
trap "kill $!" EXIT
until (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do kill -0 $! || exit 1; sleep 0.2; done
dotnet test tests/discalculia_api.Tests
