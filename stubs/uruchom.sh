#!/usr/bin/env bash
# Uruchamia w tle stand-iny potrzebne bibliotece (jako root): serwer SQL (TDS) na 127.0.0.1:14330 oraz serwer
# licencji pod https://licencje.example (nazwa wskazana na 127.0.0.1 w /etc/hosts, certyfikat dla niej zaufany
# w systemie, a przez to w Wine). Buduje tez zastepcze biblioteki nexo do out/nexo-sdk.
# Numery procesow zapisuje w out/standiny.pid; zatrzymanie: kill $(cat out/standiny.pid)
set -euo pipefail
cd "$(dirname "$0")/.."
OUT=$PWD/out
mkdir -p "$OUT"

grep -q "licencje.example" /etc/hosts || echo "127.0.0.1 licencje.example" >> /etc/hosts
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=licencje.example -addext subjectAltName=DNS:licencje.example \
    -keyout "$OUT/licencje.key" -out "$OUT/licencje.crt" 2>/dev/null
cp "$OUT/licencje.crt" /usr/local/share/ca-certificates/licencje-example.crt
update-ca-certificates >/dev/null 2>&1
dotnet build stubs/SerwerLicencji/SerwerLicencji.csproj -c Release -o "$OUT/serwer-licencji" -v q -nologo >/dev/null
dotnet "$OUT/serwer-licencji/SerwerLicencji.dll" "$OUT/licencje.crt" "$OUT/licencje.key" > "$OUT/serwer-licencji.log" 2>&1 &
echo $! > "$OUT/standiny.pid"
dotnet build stubs/SqlServer/SqlServer.csproj -c Release -o "$OUT/sqlserver" -v q -nologo >/dev/null
dotnet "$OUT/sqlserver/SqlServer.dll" 14330 > "$OUT/sqlserver.log" 2>&1 &
echo $! >> "$OUT/standiny.pid"
dotnet build stubs/nexo/Sfera/InsERT.Moria.Sfera.csproj -c Release -o "$OUT/nexo-sdk" -v q -nologo >/dev/null

czekaj() { for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0; sleep 0.2; done; echo "stand-in na porcie $1 nie wystartowal" >&2; exit 1; }
czekaj 443
czekaj 14330
