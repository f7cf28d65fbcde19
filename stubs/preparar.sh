#!/usr/bin/env bash
# Deixa a máquina pronta (pode rodar de novo): pacotes, spooler de mentira,
# cupsd e as filas Cozinha e Bar, as impressoras do PC.
set -e
cd "$(dirname "$0")"
pacotes="mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth cups socat"
dpkg -s $pacotes >/dev/null 2>&1 ||
  { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $pacotes >/dev/null; }
[ libwinspool.drv.so -nt winspool.c ] || gcc -shared -fPIC -o libwinspool.drv.so winspool.c
lpstat -r | grep -q "is running" || cupsd
for i in $(seq 50); do lpstat -r | grep -q "is running" && break; sleep 0.2; done
lpstat -p Cozinha >/dev/null 2>&1 || lpadmin -p Cozinha -E -v socket://127.0.0.1:9101
lpstat -p Bar >/dev/null 2>&1 || lpadmin -p Bar -E -v socket://127.0.0.1:9102
