#!/bin/sh
# Stand-in for the driver's enable script: enables the device ROOT given as the only argument.
exec ./devcon.exe enable "$1"
