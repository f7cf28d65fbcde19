#!/usr/bin/env bash
# Abre o TelroTia com a loja de mentira e ouvintes nas portas 9100 a 9102
# (Cozinha é a 9101, Bar a 9102) que juntam o que chega em impresso-PORTA.bin.
set -e
cd "$(dirname "$0")"
./preparar.sh
dotnet build ../testes -nologo -v q
trap 'kill $(jobs -p) 2>/dev/null' EXIT
mono Loja/bin/Debug/net48/Loja.exe http://127.0.0.1:5080/ &
for porta in 9100 9101 9102; do
  socat -u TCP-LISTEN:$porta,bind=127.0.0.1,fork,reuseaddr OPEN:impresso-$porta.bin,creat,append &
done
export LD_LIBRARY_PATH=$PWD
if [ -n "$DISPLAY" ]; then mono ../src/bin/Debug/net48/TelroTia.exe "$@"
else xvfb-run -a mono ../src/bin/Debug/net48/TelroTia.exe "$@"; fi
