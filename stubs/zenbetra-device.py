#!/usr/bin/env python3
# Stand-in for a Zenbetra device (Turn Switch, wheel) on a serial line: the firmware side of the
# handshake that UsbPortFinder speaks. Usage: zenbetra-device.py PORT SERIAL
# Links a pseudo-terminal's slave at PORT (such as /dev/ttyUSB90), answers each line HELLO with
# @HELLO {"sn":"SERIAL"}, and removes the link when it is ended (SIGTERM).
import os
import pty
import signal
import sys
import tty

port, serial = sys.argv[1], sys.argv[2]
master, slave = pty.openpty()  # the slave stays open here, so the port can be opened and closed again and again
tty.setraw(slave)
os.symlink(os.ttyname(slave), port)


def stop(signum, frame):
    os.unlink(port)
    sys.exit(0)


signal.signal(signal.SIGTERM, stop)
signal.signal(signal.SIGINT, stop)

received = b""
while True:
    received += os.read(master, 1024)
    while b"\n" in received:
        line, received = received.split(b"\n", 1)
        if line.strip() == b"HELLO":
            os.write(master, ('@HELLO {"sn":"%s"}\n' % serial).encode("ascii"))
