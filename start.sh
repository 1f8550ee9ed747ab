#!/usr/bin/env bash
# Starts MariaDB, the SQL Server stand-in and then the API on http://127.0.0.1:5080 (Ctrl+C stops
# all three).
set -eo pipefail
cd "$(dirname "$0")"
source scripts/services.sh
dotnet build DalmeTor/src -v q --nologo -clp:ErrorsOnly
start_services
# The build output folder holds appsettings.json and the database scripts; folders the API reads
# relative to its working folder (photos) then stay out of the source tree.
cd DalmeTor/src/bin/Debug/net10.0
dotnet SchoolEasy.Api.dll &
PIDS+=($!)
wait $!
