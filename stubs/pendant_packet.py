#!/usr/bin/env python3
"""Plays the pendant on the FTDI stand-in: appends one state packet to DIR/SERIAL.rx.
Usage: pendant_packet.py DIR SERIAL AXIS ENCODER [PRESSED [HELD [KNOB]]]
AXIS is x, y, z, a or off; PRESSED and HELD are button masks; the layout is PendState's."""
import struct, sys

folder, serial, axis, encoder = sys.argv[1], sys.argv[2], sys.argv[3], int(sys.argv[4])
pressed, held, knob = (int(v, 0) for v in (sys.argv[5:] + ["0", "0", "0"])[:3])
switch = {"x": 5, "y": 4, "z": 3, "a": 2}.get(axis, 0)
with open(f"{folder}/{serial}.rx", "ab") as device:
    device.write(struct.pack("<iBBBB", encoder, switch, pressed, held, knob))
