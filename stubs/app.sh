#!/bin/sh
# Stand-in for the program that startapp starts: prints the arguments it got.
echo "app.sh started with: $*"
