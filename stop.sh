#!/usr/bin/env bash
# Ends what ./start.sh started.
cd "$(dirname "$0")/.run" 2>/dev/null || exit 0
[ -f nginx.pid ] && kill "$(cat nginx.pid)" 2>/dev/null
for p in fastcgi sqlserver mysqld; do [ -f $p.pid ] && kill "$(cat $p.pid)" 2>/dev/null; rm -f $p.pid; done
exit 0
