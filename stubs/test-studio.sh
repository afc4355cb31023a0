#!/bin/sh
# Stand-in for the test studio program, a host program that is not rebuilt here. OneStep starts it
# with the project file and the /run /exit switches; it prints what it was given and exits 0.
project="$1"
shift
echo "Test studio stand-in: project $project, switches $*"
