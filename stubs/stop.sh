#!/usr/bin/env bash
# Stops the stand-in servers started by stubs/start.sh.
cd "$(dirname "$0")"
[ -f data/stubs.pid ] && kill "$(cat data/stubs.pid)" 2>/dev/null
rm -f data/stubs.pid
exit 0
