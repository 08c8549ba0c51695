#!/usr/bin/env bash
# 启动 PostgreSQL 与 SQL Server 的替身（stubs/SqlServer，端口14330），运行所给的命令，然后停止替身。
set -e
export LC_ALL=C LANG=C
cd "$(dirname "$0")/.."
command -v pg_ctlcluster >/dev/null || (apt-get update -q && apt-get install -y -q postgresql)
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
runuser -u postgres -- psql -qc "create role ccs login password 'ccspass'" 2>/dev/null || true
if runuser -u postgres -- createdb -O ccs ccssession 2>/dev/null; then
    PGPASSWORD=ccspass psql -q -h 127.0.0.1 -U ccs -d ccssession -v ON_ERROR_STOP=1 \
        -c "create domain datetime as timestamp" -f src/Web/Login/LoginCheck/usersession.sql
fi
dotnet build -v q stubs/SqlServer >/dev/null
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 &
trap "kill $!" EXIT
for i in $(seq 100); do (echo >/dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.2; done
"$@"
