#!/usr/bin/env python3
# Stands in for LongTeng (长腾) serial instruments: socat joins a pty to this script's stdin/stdout.
# Takes ADDRESS=VALUE pairs; for each query line "<address>\r\n" it answers that address's value line
# "<value>\r\n", and nothing for an address it was not given.
# Start: socat pty,raw,echo=0,link=/tmp/ttyLT0 EXEC:"python3 stubs/serial/longteng.py T1=12.34 T2=56.78"
import sys

values = dict(arg.split("=", 1) for arg in sys.argv[1:])
line = b""
while True:
    b = sys.stdin.buffer.read(1)
    if not b:
        break
    line += b
    if line.endswith(b"\r\n"):
        address = line[:-2].decode("utf-8", "replace")
        value = values.get(address)
        sys.stderr.write("longteng: query %r -> %s\n" % (address, value))
        sys.stderr.flush()
        if value is not None:
            sys.stdout.buffer.write(value.encode("utf-8") + b"\r\n")
            sys.stdout.flush()
        line = b""
