#!/usr/bin/env bash
# Builds every project, then runs the API tests against MariaDB and the SQL Server stand-in,
# which it starts first and stops at the end.
set -eo pipefail
cd "$(dirname "$0")"
source scripts/services.sh
dotnet build SchoolEasy.slnx -v q --nologo -clp:ErrorsOnly
start_services
dotnet test DalmeTor/tests/SchoolEasy.Api.Tests --no-build -v q --nologo
