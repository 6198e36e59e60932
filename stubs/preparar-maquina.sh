#!/usr/bin/env bash
# Preparação da máquina para o stand-in do serviço web do BELREREN BR (stubs/ServidorBr): aponta para
# 127.0.0.1 cada host de mentira que o código chama (gaps/servidor.md, seção 1), faz um certificado
# autoassinado com todos esses nomes, confia nele (update-ca-certificates) e exporta o .pfx que o
# ServidorBr carrega. Pode rodar de novo: só refaz o que falta. Precisa de root (usa sudo se houver).
set -euo pipefail
[ "$(id -u)" = 0 ] || exec sudo -- "$0" "$@"

HOSTS=(salas.example api.salas.example servidor-garra.example servidor.example sala-do-mod.example sala-api.example
       jogo-api.example verificacao-da-fila.example servidor-regiao.example fila.example)
PASTA=/usr/local/share/servidor-br            # o ServidorBr lê $PASTA/servidor-br.pfx (Programa.Certificado)
CONFIADO=/usr/local/share/ca-certificates/servidor-br.crt
MARCA="# servidor-br"

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssl ca-certificates >/dev/null
fi

# /etc/hosts: uma linha marcada com todos os nomes. Escrita no lugar (o arquivo pode ser montado).
LINHA="127.0.0.1 ${HOSTS[*]} $MARCA"
if ! grep -qxF "$LINHA" /etc/hosts; then
    OUTRAS=$(grep -vF "$MARCA" /etc/hosts || true)
    printf '%s\n%s\n' "$OUTRAS" "$LINHA" > /etc/hosts
    echo "hosts: ${HOSTS[*]} -> 127.0.0.1"
fi

# O certificado: refeito se falta, vence em menos de um dia ou não cobre algum nome.
mkdir -p "$PASTA"
SAN=$(printf 'DNS:%s,' "${HOSTS[@]}")IP:127.0.0.1
valido() {
    [ -s "$PASTA/servidor-br.crt" ] && [ -s "$PASTA/servidor-br.pfx" ] || return 1
    openssl x509 -in "$PASTA/servidor-br.crt" -noout -checkend 86400 >/dev/null || return 1
    local tem; tem=$(openssl x509 -in "$PASTA/servidor-br.crt" -noout -ext subjectAltName)
    for h in "${HOSTS[@]}"; do grep -q "DNS:$h\(,\|$\)" <<<"$tem" || return 1; done
}
if ! valido; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=servidor-br stand-in" \
        -keyout "$PASTA/servidor-br.key" -out "$PASTA/servidor-br.crt" \
        -addext "subjectAltName=$SAN" -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" -addext "extendedKeyUsage=serverAuth" 2>/dev/null
    openssl pkcs12 -export -passout pass: -inkey "$PASTA/servidor-br.key" -in "$PASTA/servidor-br.crt" -out "$PASTA/servidor-br.pfx"
    chmod 600 "$PASTA/servidor-br.key"; chmod 644 "$PASTA/servidor-br.crt" "$PASTA/servidor-br.pfx"
    echo "certificado: $PASTA/servidor-br.crt ($SAN)"
fi

# Confiança: a cópia em ca-certificates igual à de agora.
if ! cmp -s "$PASTA/servidor-br.crt" "$CONFIADO"; then
    cp "$PASTA/servidor-br.crt" "$CONFIADO"
    update-ca-certificates >/dev/null
    echo "confiado: $CONFIADO"
fi
