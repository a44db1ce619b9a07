#!/usr/bin/env bash
# Builds, starts the payment gateway stand-in on http://127.0.0.1:8400/, runs each argument as one
# command line of the example, then stops the stand-in.
set -u
cd "$(dirname "$0")/.."
dotnet build Dejavoo.slnx -nologo -v q > /dev/null || exit 1
mono stubs/Gateway/bin/Debug/net48/Gateway.exe http://127.0.0.1:8400/ > /dev/null &
trap 'kill $!' EXIT
sleep 1
for line in "$@"; do
  echo "> $line"
  mono example/bin/Debug/net48/Example.exe $line
done
