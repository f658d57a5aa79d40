#!/usr/bin/env python3
"""Stand-in for a device in bootloader mode on a serial line, on a pseudo-terminal.
Usage: uart_device.py SERIAL VERSION (numbers; the serial's top byte is the device's type code).
It prints the port's name, then answers DiscoveryUART's 8-byte command frames (command in byte
3): the identify command 12 with the serial, little-endian; a frame carrying its type code with
12 bytes, the version word at 8 to 11. Other commands get no answer. It runs until killed."""
import os, pty, struct, sys, tty

serial, version = int(sys.argv[1], 0), int(sys.argv[2], 0)
master, slave = pty.openpty()  # keeping the slave open spares reads an error between clients
tty.setraw(slave)
print(os.ttyname(slave), flush=True)
pending = b""
while True:
    pending += os.read(master, 256)
    while len(pending) >= 8:
        command, pending = pending[3], pending[8:]
        if command == 12:
            os.write(master, struct.pack("<I", serial))
        elif command == serial >> 24:
            os.write(master, bytes(8) + struct.pack("<I", version))
