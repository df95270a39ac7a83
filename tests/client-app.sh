#!/bin/sh
# Stands in for the UI client in tests: records its arguments, one line per start.
echo "$*" >> "$CLIENT_APP_LOG"
