#!/usr/bin/env bash
# Builds everything for net48 and runs the tests under Mono with the SQL Server stand-in up.
set -eu
cd "$(dirname "$0")"
dotnet build TELTATRO.SqlKit.slnx -v q -nologo
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
set +e
stubs/with-sqlserver mono "$runner" tests/bin/Debug/net48/Tests.dll -noappdomain | tee /tmp/sqlkit-tests.log
status=${PIPESTATUS[0]}
set -e
summary=$(grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' /tmp/sqlkit-tests.log | tail -n 1)
if [[ $summary =~ Total:\ ([0-9]+),\ Errors:\ ([0-9]+),\ Failed:\ ([0-9]+),\ Skipped:\ ([0-9]+) ]]; then
  echo "tests: $((BASH_REMATCH[1] - BASH_REMATCH[3] - BASH_REMATCH[4])) passed, $((BASH_REMATCH[2] + BASH_REMATCH[3])) failed, ${BASH_REMATCH[4]} skipped"
fi
exit "$status"
