#!/bin/sh
# tarconfig.sh load|update <sensors folder> <sensor id> <output file>
# Packs the folder of that sensor into a gzip tar; load and update both send the whole folder.
set -e
tar -czf "$4" -C "$2/$3" .
