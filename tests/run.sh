#!/usr/bin/env bash
# Builds, then runs the tests inside the test network of stubs/testnet.sh (as root): all but the
# adapter choice with two stand-in units up, then the adapter choice with none.
set -e
cd "$(dirname "$0")/.."
dotnet build tests
trap 'stubs/testnet.sh down' EXIT
export MONO_IOMAP=all XDG_CONFIG_HOME=/tmp/dvrig/config
stubs/testnet.sh up
stubs/testnet.sh run xvfb-run -a dotnet test tests --no-build --filter 'Category!=NoUnit'
stubs/testnet.sh up 0
stubs/testnet.sh run xvfb-run -a dotnet test tests --no-build --filter 'Category=NoUnit'
