#!/usr/bin/env bash
# Installs what is needed, builds, starts the sign-in stand-in for the tests, runs them under Mono
# and stops the stand-in.
set -uo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh || exit 1

port=5444
code=$(openssl rand -hex 6)
# Its activations report system details two days old, so a login request syncs them.
dotnet stubs/SignInServer/bin/Debug/net10.0/SignInServer.dll --port $port --code "$code" --sync-age-hours 48 \
  --cert stubs/SignInServer/cert/cert.pem --key stubs/SignInServer/cert/key.pem > stubs/SignInServer/bin/test-run.log 2>&1 &
signin=$!
trap 'kill $signin' EXIT
for _ in $(seq 50); do
  curl -sk -o /dev/null https://localhost:$port/endpoint-api/v1/.well-known/openid-configuration && break
  sleep 0.2
done

LD_PRELOAD=$PWD/stubs/kernel32/bin/libwow64.so VELVABEX_SIGNIN_URL=https://localhost:$port VELVABEX_SIGNIN_CODE=$code \
  dotnet test tests/VelvaBex.Tests --no-build
