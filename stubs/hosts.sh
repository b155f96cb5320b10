#!/usr/bin/env bash
# Starts on loopback, each only when it is not up yet, the servers DownloadCenterUpgrade needs, with the ports,
# users and passwords that src/Instances/Instance001.conf and the providers' seed name: the CommServ database
# stand-in (stubs/TdsLogin), PostgreSQL as the Download Center database, whose seed it reloads on every call,
# and slapd in place of Active Directory. It installs nothing: see the README.
set -euo pipefail
cd "$(dirname "$0")"
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 50); do listening "$1" && return; sleep 0.2; done; echo "nothing listens on port $1" >&2; exit 1; }

if ! listening 1433; then
  dotnet build -v q -nologo TdsLogin -o /tmp/DownloadCenterUpgrade-tds >/dev/null
  setsid mono /tmp/DownloadCenterUpgrade-tds/TdsLogin.exe 1433 commserv cspass </dev/null >/tmp/DownloadCenterUpgrade-tds.log 2>&1 &
  wait_for 1433
fi

listening 5432 || service postgresql start
runuser -u postgres -- psql -q <<'SQL'
SELECT 'CREATE ROLE dcuser LOGIN PASSWORD ''dcpass''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'dcuser')\gexec
SELECT 'CREATE DATABASE downloadcenter OWNER dcuser' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'downloadcenter')\gexec
SQL
PGPASSWORD=dcpass psql -q -h 127.0.0.1 -U dcuser -d downloadcenter -f downloadcenter.sql

if ! listening 10389; then
  rm -rf /tmp/DownloadCenterUpgrade-ldap && mkdir /tmp/DownloadCenterUpgrade-ldap
  slapadd -q -f slapd.conf -l directory.ldif
  slapd -f slapd.conf -h ldap://127.0.0.1:10389/ </dev/null >/dev/null 2>&1
  wait_for 10389
fi
