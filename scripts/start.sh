#!/usr/bin/env bash
# Starts the sign-in stand-in on https://localhost:5443 with the activation code given (default
# DEMO-CODE), points the service's settings at it and starts the service under mono-service.
# Everything they write is in run/. Stop: kill $(cat run/velvabex.lock) $(cat run/signin.pid)
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
mkdir -p run

dotnet stubs/SignInServer/bin/Debug/net10.0/SignInServer.dll --port 5443 --code "${1:-DEMO-CODE}" \
  --cert stubs/SignInServer/cert/cert.pem --key stubs/SignInServer/cert/key.pem > run/signin.log 2>&1 &
echo $! > run/signin.pid
mono examples/InstallerExample/bin/Debug/net48/InstallerExample.exe settings https://localhost:5443 "" "" 1.0 > /dev/null
mono-service -l:"$PWD/run/velvabex.lock" -d:"$PWD/run" "$PWD/src/bin/Debug/net48/VelvaBex.exe"
sleep 2
cat run/signin.log "run/c:\\logs\\tw_ns.txt"
