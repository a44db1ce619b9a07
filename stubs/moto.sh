# Sourced by the run scripts: starts moto, the storage bucket's stand-in, on a free loopback port and
# points the AWS SDK at it with AWS_ENDPOINT_URL_S3. The caller stops it with: kill $moto_pid
moto_port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m moto.server -H 127.0.0.1 -p "$moto_port" > /dev/null 2>&1 &
moto_pid=$!
export AWS_ENDPOINT_URL_S3=http://127.0.0.1:$moto_port
until (exec 3<> "/dev/tcp/127.0.0.1/$moto_port") 2> /dev/null; do
  kill -0 $moto_pid 2> /dev/null || { echo "moto did not start: python3 -m moto.server needs the moto package"; exit 1; }
  sleep 0.2
done
