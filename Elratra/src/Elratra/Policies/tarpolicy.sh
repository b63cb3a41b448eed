#!/bin/sh
# tarpolicy.sh load|update <policies folder> <policy id> <origin id> <os> <os version> <ids> <ids version> <output file>
# Packs the folder of that policy into a gzip tar; load and update both send the whole folder.
set -e
tar -czf "$9" -C "$2/$3" .
