#!/usr/bin/env python3
# Stands in for the serial alarm light / sounder (MP3-module style "play track" command):
# socat joins a pty to this script's stdin; it reads 8-byte frames 7E FF 06 03 00 00 NN EF and prints them.
# Start: socat pty,raw,echo=0,link=/tmp/ttyAL0 EXEC:"python3 stubs/serial/alarmlight.py"
import sys

while True:
    frame = sys.stdin.buffer.read(8)
    if len(frame) < 8:
        break
    track = frame[6] if frame[:6] == b"\x7e\xff\x06\x03\x00\x00" and frame[7] == 0xEF else None
    print("alarmlight: frame %s track %s" % (frame.hex(" ").upper(), track), file=sys.stderr, flush=True)
