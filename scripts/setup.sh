#!/usr/bin/env bash
# Installs what VelvaBex needs on Debian (as root), builds the service, its example and stand-ins,
# and readies Mono: the sign-in stand-in's certificate, trusted by Mono; kernel32's WOW64 stand-in;
# Mono's ClassesRoot hive as a view of HKLM\SOFTWARE\Classes, as on Windows.
set -euo pipefail
cd "$(dirname "$0")/.."

packages="mono-complete gcc openssl curl"
dpkg -s $packages >/dev/null 2>&1 || { apt-get update; DEBIAN_FRONTEND=noninteractive apt-get install -y $packages; }

for project in tests/VelvaBex.Tests stubs/CredentialProvider stubs/SignInServer examples/InstallerExample; do
  dotnet build -nologo -v quiet "$project"
done

cert=stubs/SignInServer/cert
if [ ! -f $cert/cert.pem ]; then
  mkdir -p $cert
  # A subject of its own: cert-sync files certificates by subject, and loses one that replaces another.
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost/OU=$(openssl rand -hex 8)" -addext subjectAltName=DNS:localhost \
    -keyout $cert/key.pem -out $cert/cert.pem 2>/dev/null
fi
cert-sync --quiet --user $cert/cert.pem

mkdir -p stubs/kernel32/bin
gcc -shared -fPIC -o stubs/kernel32/bin/libwow64.so stubs/kernel32/wow64.c

registry=/etc/mono/registry
mkdir -p $registry/LocalMachine/software/classes
if [ ! -L $registry/ClassesRoot ]; then
  if [ -d $registry/ClassesRoot ]; then
    cp -rn $registry/ClassesRoot/. $registry/LocalMachine/software/classes/
    rm -rf $registry/ClassesRoot
  fi
  ln -s LocalMachine/software/classes $registry/ClassesRoot
fi
