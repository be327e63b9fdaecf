#!/usr/bin/env bash
# The README's test command: makes MariaDB ready (tests/mariadb.sh), then builds and runs every test
# of the solution. Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."
source tests/mariadb.sh
dotnet test TELTATRO.Data.sln
