#!/usr/bin/env bash
# Builds, starts the stand-ins on this machine (the payment gateway on http://127.0.0.1:8400/, and
# moto with an empty bucket named payments), runs each argument as one command line of the example,
# then stops the stand-ins.
set -u
cd "$(dirname "$0")/.."
dotnet build Dejavoo.slnx -nologo -v q > /dev/null || exit 1
source stubs/moto.sh
mono stubs/Gateway/bin/Debug/net48/Gateway.exe http://127.0.0.1:8400/ > /dev/null &
trap "kill $! $moto_pid 2> /dev/null" EXIT
until (exec 3<> /dev/tcp/127.0.0.1/8400) 2> /dev/null; do
  kill -0 $! 2> /dev/null || { echo "The gateway stand-in did not start on port 8400"; exit 1; }
  sleep 0.2
done
python3 -c "import urllib.request as r; r.urlopen(r.Request('$AWS_ENDPOINT_URL_S3/payments', method='PUT'))"
for line in "${@:-}"; do
  echo "> $line"
  eval "mono example/bin/Debug/net48/Example.exe $line"
done
