#!/usr/bin/env bash
# Roda o DalsaBex nesta máquina (fora do Windows) contra os stand-ins de stubs/, num comando:
# instala/inicia MariaDB, PostgreSQL, Mono e Xvfb (tests/ambiente.sh); compila o serviço, o App e o servidor
# stand-in (artefatos em $ART, fora da árvore); inicia o servidor em 127.0.0.1:$PORTA; prepara a pasta de
# trabalho (stubs/preparar.sh, modo vallaza ou open) e inicia nela DalsaBex.Service e DalsaBex.App (Mono + Xvfb).
# Saídas em $PASTA: stand-in.out, servico.out, app.out. Ctrl+C encerra os três.
# Uso: bash stubs/executar.sh [vallaza|open]      (opcionais: PASTA, ART, PORTA, CHAVE)
set -euo pipefail
raiz=$(cd "$(dirname "$0")/.." && pwd)
modo=${1:-vallaza}
pasta=${PASTA:-/tmp/dalsabex-$modo} art=${ART:-/tmp/dalsabex-art} porta=${PORTA:-5080} chave=${CHAVE:-chave-local}
url=http://127.0.0.1:$porta

bash "$raiz/tests/ambiente.sh"
for projeto in src/DalsaBex.Service/DalsaBex.Service.csproj src/DalsaBex.App/DalsaBex.App.csproj \
               stubs/DalsaBex.Stubs.Server/DalsaBex.Stubs.Server.csproj; do
  dotnet build "$raiz/$projeto" --artifacts-path "$art" -nologo -v q
done

set -m   # cada programa no seu grupo de processos, encerrados juntos no fim
trap 'for p in $(jobs -p); do kill -- -$p 2>/dev/null; done' EXIT
mkdir -p "$pasta"
dotnet "$art/bin/DalsaBex.Stubs.Server/debug/DalsaBex.Stubs.Server.dll" --Port "$porta" --ApiKey "$chave" \
  > "$pasta/stand-in.out" 2>&1 &
for _ in $(seq 60); do curl -s -o /dev/null "$url/" && break; sleep 1; done

bash "$raiz/stubs/preparar.sh" "$pasta" "$modo" "$url" "$chave"
# cloud.json (CommonApplicationData = /usr/share) é escrito pelo serviço só quando falta: o desta execução.
rm -f /usr/share/VallaZa/DalsaBex/cloud.json

cd "$pasta"
DalsaBex__ApiUrl=$url/api DalsaBex__ApiKey=$chave \
DalsaBex__SefazDistribuicaoUrl=$url/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx \
DalsaBex__SefazRecepcaoEventoUrl=$url/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx \
DalsaBex__IfoodApiUrl=$url DalsaBex__Food99ApiUrl=$url DalsaBex__Food99FilaUrl=$url/api/food99_fila.php \
  dotnet "$art/bin/DalsaBex.Service/debug/DalsaBex.Service.dll" --contentRoot "$art/bin/DalsaBex.Service/debug" > servico.out 2>&1 &
xvfb-run -a mono "$art/bin/DalsaBex.App/debug/DalsaBex.App.exe" > app.out 2>&1 &
echo "DalsaBex ($modo) em $pasta; stand-in $url (chave $chave). Ctrl+C encerra."
wait
