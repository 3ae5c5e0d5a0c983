#!/usr/bin/env bash
# Buduje wszystko, uruchamia stand-iny i testy pod Wine; ostatnia linia: "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
KORZEN=$PWD
OUT=$KORZEN/out
export WINEPREFIX=$OUT/wineprefix WINEDEBUG=-all WINEDLLOVERRIDES="winemenubuilder.exe=d"
WINE=/usr/lib/wine/wine64

zle() { echo "0 passed, 1 failed"; exit 1; }
for projekt in Testy/Testy.csproj ZenleZa.Quaralix.QuickInstallerCore/QuickInstallerCore.csproj; do
    dotnet publish $projekt -c Release -o "$OUT/testy" -v q -nologo || zle
done

# stand-in instalacji nexo: MSI z komponentem InsLauncher.exe w prefiksie Wine
(cd stubs/nexo && wixl -a x64 -o "$OUT/nexo.msi" nexo.wxs) || zle
(cd "$OUT" && "$WINE" msiexec /i nexo.msi /qn) || zle

bash stubs/uruchom.sh || zle
trap 'kill $(cat "$OUT/standiny.pid") 2>/dev/null' EXIT

mkdir -p "$OUT/wyniki"
timeout 1500 "$WINE" "$OUT/testy/Testy.exe" 2>&1 | tee "$OUT/wyniki/testy.log"
KOD=${PIPESTATUS[0]}

LINIA=$(grep -E "Total: [0-9]+" "$OUT/wyniki/testy.log" | tail -1)
RAZEM=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$LINIA")
BLEDNE=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$LINIA")
BLEDY=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$LINIA")
if [ -z "$LINIA" ]; then RAZEM=0; BLEDNE=1; BLEDY=0; fi
echo "$((RAZEM - BLEDNE)) passed, $((BLEDNE + BLEDY)) failed"
[ "$KOD" -eq 0 ] && [ $((BLEDNE + BLEDY)) -eq 0 ]
