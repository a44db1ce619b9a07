#!/usr/bin/env bash
# Builds and runs the tests, with moto started for the storage bucket's tests.
set -u
cd "$(dirname "$0")/.."
source stubs/moto.sh
trap 'kill $moto_pid' EXIT
dotnet test Dejavoo.slnx
