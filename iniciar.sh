#!/usr/bin/env bash
# Inicia o stand-in do ERP (stubs/servidor), o do emissor UniNFe (stubs/UniNFe) e o Emissor NF-e Local numa pasta de trabalho que prepara:
#   <pasta>/dados    dados do stand-in do ERP (empresa 1, filas, transações recebidas, downloads)
#   <pasta>/emissor  pasta de trabalho do Emissor (CalteNor\conexao.gat, sem_https.gat, certificado)
# Uso: ./iniciar.sh [pasta]   (padrão: ./trabalho; porta do ERP: PORTA, padrão 8790)
set -euo pipefail
raiz=$(cd "$(dirname "$0")" && pwd)
pasta=$(mkdir -p "${1:-$raiz/trabalho}" && cd "${1:-$raiz/trabalho}" && pwd)
porta=${PORTA:-8790}
cnpj=12345678000199

dotnet build "$raiz/EmissorNFe.slnx" -nologo -v q >/dev/null

dados="$pasta/dados"
if [ ! -f "$dados/empresas/1/empresa.xml" ]; then
    mkdir -p "$dados/empresas/1/fila/nfe" "$dados/empresas/1/fila/mdfe" "$dados/empresas/1/fila/semassinatura" "$dados/downloads"
    echo "8.0" > "$dados/versoes.txt"
    cat > "$dados/empresas/1/empresa.xml" <<XML
<empresa>
  <usuario>emissor</usuario><senha>senha123</senha>
  <cnpj>$cnpj</cnpj><cod_uf>31</cod_uf><ambiente>2</ambiente><sincrono>1</sincrono><nfce_sincrono>1</nfce_sincrono>
  <razao_social>Empresa Exemplo Ltda</razao_social><id_token>000001</id_token><serie_token>CSC0001</serie_token><tipo_emissao>1</tipo_emissao>
  <responsavel_tecnico><cnpj>99888777000166</cnpj><xcontato>Suporte</xcontato><email>suporte@example.com</email><fone>3133334444</fone><idcsrt>01</idcsrt><csrt>CSRT01</csrt></responsavel_tecnico>
</empresa>
XML
fi

emissor="$pasta/emissor"
mkdir -p "$emissor/CalteNor" "$emissor/$cnpj"
touch "$emissor/sem_https.gat"
if [ ! -f "$emissor/CalteNor/conf.gat" ]; then
    printf 'http://127.0.0.1:%s\nemissor\nsenha123\n1\n30\n30\n' "$porta" > "$emissor/CalteNor/conexao.gat"
fi
if [ ! -f "$emissor/certificado.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout "$emissor/chave.pem" -out "$emissor/certificado.pem" -days 365 -subj "/CN=Empresa Exemplo Ltda:$cnpj" 2>/dev/null
    openssl pkcs12 -export -inkey "$emissor/chave.pem" -in "$emissor/certificado.pem" -out "$emissor/certificado.pfx" -passout pass:1234 \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
    printf '<nfe_configuracoes><CertificadoArquivo>%s</CertificadoArquivo><CertificadoSenha>1234</CertificadoSenha></nfe_configuracoes>\n' \
        "$emissor/certificado.pfx" > "$emissor/$cnpj/prjConfigurado.xml"
fi

export MONO_IOMAP=all
mono "$raiz/stubs/servidor/bin/Debug/net48/Servidor.exe" "$porta" "$dados" > "$pasta/servidor.log" 2>&1 &
servidor=$!
trap 'kill $servidor 2>/dev/null' EXIT
until grep -q "Servidor ouvindo" "$pasta/servidor.log"; do sleep 0.5; kill -0 $servidor; done
echo "ERP (stand-in): http://127.0.0.1:$porta/  dados: $dados"

cd "$emissor"
mono "$raiz/stubs/UniNFe/bin/Debug/net48/UniNFe.exe" > "$pasta/uninfe.log" 2>&1 &
uninfe=$!
trap 'kill $servidor $uninfe 2>/dev/null' EXIT
echo "UniNFe (stand-in): respondendo nas pastas da empresa; log: $pasta/uninfe.log"
echo "Emissor NF-e Local: pasta de trabalho $emissor"
xvfb-run -a mono "$raiz/src/bin/Debug/net48/EmissorNFe.exe"
