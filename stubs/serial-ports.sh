#!/usr/bin/env bash
# Stand-in for the system's serial port list: runs COMMAND where .NET's SerialPort.GetPortNames()
# shows the simulated photometer's /dev/ttyUSBn link. .NET takes ports from /sys/class/tty, where a
# pseudo-terminal never appears; with a tmpfs over /sys/class, in a private mount namespace, it
# falls back to listing /dev/ttyS*, /dev/ttyUSB* and the like. Needs root.
# Usage: bash stubs/serial-ports.sh COMMAND...
exec unshare -m sh -c 'mount -t tmpfs tmpfs /sys/class && exec "$@"' serial-ports "$@"
