#!/usr/bin/env bash
# Instala (apt-get) e inicia o que os testes e as execuções locais usam: Mono, Xvfb,
# MariaDB (com mysqldump) e PostgreSQL (com pg_dump), com o usuário "dalsabex" (senha "dalsabex")
# em 127.0.0.1 nos dois servidores. Pode ser chamado várias vezes.
set -euo pipefail

faltando=()
command -v mono >/dev/null || faltando+=(mono-complete)
command -v xvfb-run >/dev/null || faltando+=(xvfb)
command -v mysqld >/dev/null || faltando+=(mariadb-server)
command -v mysqldump >/dev/null || faltando+=(mariadb-client)
command -v pg_ctlcluster >/dev/null || faltando+=(postgresql)
command -v sqlite3 >/dev/null || faltando+=(sqlite3)
command -v curl >/dev/null || faltando+=(curl)         # stubs/preparar.sh e executar.sh
command -v openssl >/dev/null || faltando+=(openssl)

if [ ${#faltando[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq "${faltando[@]}" >/dev/null
fi

if ! mysqladmin ping --silent 2>/dev/null; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe --user=mysql --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for _ in $(seq 1 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
mysql -uroot <<'SQL'
CREATE USER IF NOT EXISTS 'dalsabex'@'localhost' IDENTIFIED BY 'dalsabex';
CREATE USER IF NOT EXISTS 'dalsabex'@'127.0.0.1' IDENTIFIED BY 'dalsabex';
GRANT ALL PRIVILEGES ON *.* TO 'dalsabex'@'localhost' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'dalsabex'@'127.0.0.1' WITH GRANT OPTION;
FLUSH PRIVILEGES;
SQL

versao=$(ls /etc/postgresql 2>/dev/null | sort -n | tail -1 || true)   # sem /etc/postgresql: nenhum cluster ainda
if [ -z "$versao" ]; then
  versao=$(ls /usr/lib/postgresql | sort -n | tail -1)
  pg_createcluster "$versao" main >/dev/null
fi
pg_ctlcluster "$versao" main start 2>/dev/null || true
for _ in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname='dalsabex'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"CREATE ROLE dalsabex LOGIN SUPERUSER PASSWORD 'dalsabex'\""
