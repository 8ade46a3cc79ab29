#!/usr/bin/env bash
# YouTube stand-in: makes a CA and a certificate for www.googleapis.com and youtube.googleapis.com
# with openssl, trusts the CA system-wide (Mono's keystore follows update-ca-certificates), maps
# both names to 127.0.0.1 in /etc/hosts, and starts the server in the background. Run it as root.
# Grpc.Core keeps its own roots: start the program with
# GRPC_DEFAULT_SSL_ROOTS_FILE_PATH=/etc/ssl/certs/ca-certificates.crt.
# The stand-in's API key is YOUTUBE_STANDIN_KEY, AIzaStandIn-0000000000000000000000000000 if unset.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${YOUTUBE_STANDIN_STATE:-/tmp/youtube-standin}
export YOUTUBE_STANDIN_KEY=${YOUTUBE_STANDIN_KEY:-AIzaStandIn-0000000000000000000000000000}
export YOUTUBE_STANDIN_PFX=$state/server.pfx
mkdir -p "$state"
cd "$state"
if [ ! -f server.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=YouTube stand-in CA $(date +%s)" -keyout ca.key -out ca.crt
  openssl req -newkey rsa:2048 -nodes -subj "/CN=www.googleapis.com" -keyout server.key -out server.csr
  printf 'subjectAltName=DNS:www.googleapis.com,DNS:youtube.googleapis.com\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -extfile server.ext -out server.crt
  openssl pkcs12 -export -inkey server.key -in server.crt -passout pass: -out server.pfx
fi
cp ca.crt /usr/local/share/ca-certificates/youtube-standin.crt
update-ca-certificates --fresh
grep -q "youtube.googleapis.com" /etc/hosts || echo "127.0.0.1 www.googleapis.com youtube.googleapis.com" >> /etc/hosts
dotnet build "$here/YouTubeStandIn.csproj" -c Release -o "$state/bin"
nohup dotnet "$state/bin/YouTubeStandIn.dll" > "$state/server.log" 2>&1 &
for i in $(seq 1 100); do
  curl -s -o /dev/null https://www.googleapis.com/youtube/v3/channels && { echo "YouTube stand-in is up (pid $!)"; exit 0; }
  sleep 0.3
done
cat "$state/server.log"
exit 1
