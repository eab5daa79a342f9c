#!/bin/sh
# Stand-in for the driver's disable script: disables the device ROOT given as the only argument.
exec ./devcon.exe disable "$1"
