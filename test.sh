#!/usr/bin/env bash
# Starts the site (./start.sh), then builds and runs the tests in tests/ against it.
# The last line is "N passed, N failed" from dotnet test's own summary.
set -uo pipefail
cd "$(dirname "$0")"
./start.sh || exit 1
dotnet test tests 2>&1 | tee .run/test.log
rc=${PIPESTATUS[0]}
failed=$(grep -oE 'Failed: +[0-9]+' .run/test.log | tail -1 | grep -oE '[0-9]+')
passed=$(grep -oE 'Passed: +[0-9]+' .run/test.log | tail -1 | grep -oE '[0-9]+')
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$rc" -eq 0 ] && [ "${passed:-0}" -gt 0 ] && [ "${failed:-0}" -eq 0 ] || exit 1
