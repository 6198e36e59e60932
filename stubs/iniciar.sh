#!/usr/bin/env bash
# Começa o programa: prepara a máquina (hosts e certificado), sobe o substituto do serviço web
# (stubs/ServidorBr, HTTPS em 127.0.0.1:443) e roda o anfitrião de exemplo com os argumentos dados
# (um roteiro de eventos; sem roteiro, lê da entrada padrão). O serviço para quando o anfitrião sai.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/preparar-maquina.sh >/dev/null
dotnet build -v q -nologo stubs/ServidorBr >/dev/null
dotnet build -v q -nologo stubs/Anfitriao >/dev/null
dotnet stubs/ServidorBr/bin/Debug/net10.0/ServidorBr.dll > "${TMPDIR:-/tmp}/servidor-br.log" 2>&1 &
servidor=$!
trap 'kill $servidor 2>/dev/null || true' EXIT
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.1; done
dotnet stubs/Anfitriao/bin/Debug/net10.0/Anfitriao.dll "$@"
