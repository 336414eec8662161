#!/bin/sh
# Örnek çalıştırma: yama sunucusu stand-in'i stubs/ornek'i 8765'te sunar, Caltenor boş bir klasörden açılır.
set -e
cd "$(dirname "$0")/.."
for p in src stubs/Sunucu stubs/Oyun; do dotnet build "$p" -v q -nologo; done
mono stubs/Sunucu/bin/Debug/net48/Sunucu.exe stubs/ornek 8765 &
sunucu=$!; sleep 2
klasor=$(mktemp -d /tmp/caltenor.XXXXXX)
cp src/bin/Debug/net48/Caltenor* "$klasor"/
echo "oyun klasoru: $klasor"
cd "$klasor" && mono Caltenor.exe "$@" || true
# kendini güncelleyen Caltenor yeni kopyasını açıp çıkar: o da kapanana kadar sunucu kalsın
while pgrep -f "$klasor/Caltenor.exe" >/dev/null; do sleep 1; done
kill $sunucu
