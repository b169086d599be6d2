#!/usr/bin/env bash
# Prepara a pasta de trabalho de DalsaBex.App e DalsaBex.Service fora do Windows com o que o ERP VallaZa
# instalado teria (dados do ERP: não são criados pelos programas). Ali "C:\VallaZa\..." é um arquivo com
# esse nome literal na pasta atual; Path.Combine(@"C:\VallaZa\WS_DataBase\MySQL", "bin", ...) vira a pasta
# "C:\VallaZa\WS_DataBase\MySQL" com bin/ e data/ dentro.
#  - MariaDB em 127.0.0.1 (tests/ambiente.sh): banco workshop_db com `dados da empresa` e a empresa de teste;
#  - C:\VallaZa\db_mysql.mdb (SQLite, lido pelo stand-in de OleDb): tblCaminhoBe apontando para esse banco.
#    Só no modo vallaza: é ele que escolhe o modo VallaZa; no modo open é apagado;
#  - C:\VallaZa\WS_DataBase\MySQL\data\workshop_db\1_dbFusion.mdb (SQLite): tabelas tb_ifood_* e
#    tb_ifood_auth com IFOOD e 99FOOD ativos;
#  - mysqld.exe / mysqldump.exe do MySQL embarcado: scripts que chamam o mysqld / mysqldump reais;
#  - um e-CNPJ de teste (com chave privada) no repositório pessoal do usuário atual (stubs/certificado.cs).
# Com o endereço e a chave do servidor stand-in (stubs/DalsaBex.Stubs.Server), faz também o que o lojista
# faz nos portais: autoriza o app no iFood (código gravado em tb_ifood_auth) e a loja no 99Food.
# Uso: bash stubs/preparar.sh PASTA [vallaza|open] [URL_DO_STAND_IN CHAVE]
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
pasta=$1 modo=${2:-vallaza} url=${3:-} chave=${4:-}
razao="EMPRESA TESTE DALSABEX LTDA" cnpj=11222333000181
mkdir -p "$pasta" && cd "$pasta"

mysql -h127.0.0.1 -udalsabex -pdalsabex <<'SQL'
DROP DATABASE IF EXISTS workshop_db;
CREATE DATABASE workshop_db;
USE workshop_db;
DROP TABLE IF EXISTS `dados da empresa`;
CREATE TABLE `dados da empresa` (Codigo INT NOT NULL AUTO_INCREMENT PRIMARY KEY, Razao VARCHAR(150), CNPJ VARCHAR(18));
INSERT INTO `dados da empresa` (Razao, CNPJ) VALUES ('EMPRESA TESTE DALSABEX LTDA', '11.222.333/0001-81');
SQL

rm -f 'C:\VallaZa\db_mysql.mdb'
if [ "$modo" = vallaza ]; then
  sqlite3 'C:\VallaZa\db_mysql.mdb' <<'SQL'
CREATE TABLE tblCaminhoBe (Id INTEGER PRIMARY KEY AUTOINCREMENT, StrServer VARCHAR(255), StrPort VARCHAR(10), StrDB VARCHAR(255),
  StrUser VARCHAR(255), StrPasswd VARCHAR(255), VersaoODBC VARCHAR(255));
INSERT INTO tblCaminhoBe (StrServer, StrPort, StrDB, StrUser, StrPasswd, VersaoODBC)
  VALUES ('127.0.0.1', '3306', 'workshop_db', 'dalsabex', 'dalsabex', 'MySQL ODBC 8.0 Unicode Driver');
SQL
fi

# O MySQL embarcado é do ERP VallaZa: no modo open não existe (o App só liga o backup do banco onde o acha).
mysql_dir='C:\VallaZa\WS_DataBase\MySQL'
rm -rf "$mysql_dir"
if [ "$modo" = vallaza ]; then
  mkdir -p "$mysql_dir/bin" "$mysql_dir/data/workshop_db"
  for exe in mysqld mysqldump; do
    printf '#!/bin/sh\nexec %s "$@"\n' "$(PATH=$PATH:/usr/sbin command -v $exe)" > "$mysql_dir/bin/$exe.exe"
    chmod +x "$mysql_dir/bin/$exe.exe"
  done
fi

# Autorizações dadas nos portais (só com o servidor stand-in); sem elas as plataformas ficam sem token.
usercode="" codigo="" verificador="" loja99=1000001 fila99=$(openssl rand -hex 32)
if [ -n "$url" ]; then
  resp=$(curl -fsS -X POST -H "X-VALLAZA-API-KEY: $chave" "$url/_teste/ifood/autorizar")
  usercode=$(sed -n 's/.*"userCode":"\([^"]*\)".*/\1/p' <<<"$resp")
  codigo=$(sed -n 's/.*"authorizationCode":"\([^"]*\)".*/\1/p' <<<"$resp")
  verificador=$(sed -n 's/.*"authorizationCodeVerifier":"\([^"]*\)".*/\1/p' <<<"$resp")
  curl -fsS -o /dev/null -X POST -H "X-VALLAZA-API-KEY: $chave" "$url/_teste/food99/loja?app_shop_id=$loja99"
fi

fusion='C:\VallaZa\WS_DataBase\MySQL\data\workshop_db\1_dbFusion.mdb'
rm -f "$fusion"
sqlite3 "$fusion" <<SQL
CREATE TABLE tb_ifood_auth (id INTEGER PRIMARY KEY AUTOINCREMENT, Plataforma VARCHAR(255), ConectaERP BIT, Modo INTEGER,
  usercode VARCHAR(255), authorizationcode LONGTEXT, authorizationcodeverifier LONGTEXT, accesstoken LONGTEXT,
  refreshtoken LONGTEXT, tokenexpiracao DATETIME, atualizado_em DATETIME);
CREATE TABLE tb_ifood_events (id INTEGER PRIMARY KEY AUTOINCREMENT, id_evento VARCHAR(255), orderId VARCHAR(255),
  status VARCHAR(255), createdAt DATETIME, merchantId VARCHAR(255), [json] LONGTEXT, Plataforma VARCHAR(255));
CREATE TABLE tb_ifood_orders (id INTEGER PRIMARY KEY AUTOINCREMENT, orderId VARCHAR(255), Plataforma VARCHAR(255),
  status VARCHAR(255), statusinterno VARCHAR(255), nivelstatus INTEGER, createdAt DATETIME, jsonCompleto LONGTEXT,
  pedidoifood VARCHAR(255), orderTiming VARCHAR(255), tipoEntrega VARCHAR(255), categoriaPedido VARCHAR(255),
  preparationStartDateTime DATETIME, dispatchingTime DATETIME, isMarketplace BIT, observacao LONGTEXT,
  merchantId VARCHAR(255), totalProdutos CURRENCY, ValorEntrega CURRENCY, taxasExtras CURRENCY, Desconto CURRENCY,
  TotalPedido CURRENCY, deliveryDateTime DATETIME, pickupCode VARCHAR(255), deliveryMode VARCHAR(255),
  deliveredBy VARCHAR(255), pago BIT, formaPamamento VARCHAR(255), telefonecliente VARCHAR(255),
  qtdePedidosCliente INTEGER, eventoLogistico VARCHAR(255), dataEventoLogistico DATETIME, dataPronto DATETIME,
  driver VARCHAR(255), dataSaidaEntrega DATETIME);
CREATE TABLE tb_ifood_order_items (id INTEGER PRIMARY KEY AUTOINCREMENT, orderId VARCHAR(255), Plataforma VARCHAR(255),
  productId VARCHAR(255), name VARCHAR(255), quantity DOUBLE, unitPrice CURRENCY, totalPrice CURRENCY,
  externalCode VARCHAR(255), observacao LONGTEXT, Category VARCHAR(255), itemIndex INTEGER, parentUniqueId VARCHAR(255));
CREATE TABLE tb_ifood_order_items_options (id INTEGER PRIMARY KEY AUTOINCREMENT, orderId VARCHAR(255),
  Plataforma VARCHAR(255), itemId VARCHAR(255), unit VARCHAR(255), name VARCHAR(255), quantity DOUBLE, price CURRENCY,
  id_option VARCHAR(255), parentOptionId VARCHAR(255), type_option VARCHAR(255), groupName VARCHAR(255),
  externalCode VARCHAR(255), index_option INTEGER);
CREATE TABLE tb_ifood_order_payments (id INTEGER PRIMARY KEY AUTOINCREMENT, orderId VARCHAR(255), Plataforma VARCHAR(255),
  sequencia INTEGER, method VARCHAR(255), paymentType VARCHAR(255), moeda VARCHAR(255), valor CURRENCY, prepaid BIT,
  jsonPagamento LONGTEXT, cardBrand VARCHAR(255), authorizationCode VARCHAR(255), acquirerDocument VARCHAR(255),
  changeFor CURRENCY, troco CURRENCY);
CREATE TABLE tb_ifood_customers (id INTEGER PRIMARY KEY AUTOINCREMENT, orderId VARCHAR(50), Plataforma VARCHAR(255),
  nome VARCHAR(255), telefone VARCHAR(50), cpf VARCHAR(50), endereco VARCHAR(255), numero VARCHAR(50),
  bairro VARCHAR(100), cidade VARCHAR(100), referencia VARCHAR(255), observacao VARCHAR(255));
INSERT INTO tb_ifood_auth (Plataforma, ConectaERP, Modo, usercode, authorizationcode, authorizationcodeverifier)
  VALUES ('IFOOD', 1, 0, '$usercode', '$codigo', '$verificador');
INSERT INTO tb_ifood_auth (Plataforma, ConectaERP, Modo, usercode, authorizationcodeverifier)
  VALUES ('99FOOD', 1, 0, '$loja99', '$fila99');
SQL

dotnet run "$stubs/certificado.cs" -- "$razao" "$cnpj"
echo "Pasta $pasta pronta (modo $modo). Empresa $razao, CNPJ $cnpj; 99Food: loja $loja99, chave da fila $fila99"
