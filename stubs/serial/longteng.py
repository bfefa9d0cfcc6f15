#!/usr/bin/env python3
# Stands in for a LongTeng (长腾) serial instrument: socat joins a pty to this script's stdin/stdout.
# For each query line "<address>\r\n" it answers one value line "<value>\r\n".
# Start: socat pty,raw,echo=0,link=/tmp/ttyLT0 EXEC:"python3 stubs/serial/longteng.py 12.34"
import sys

value = sys.argv[1] if len(sys.argv) > 1 else "12.34"
line = b""
while True:
    b = sys.stdin.buffer.read(1)
    if not b:
        break
    line += b
    if line.endswith(b"\r\n"):
        sys.stderr.write("longteng: query %r -> %s\n" % (line[:-2].decode("utf-8", "replace"), value))
        sys.stderr.flush()
        sys.stdout.buffer.write(value.encode("utf-8") + b"\r\n")
        sys.stdout.flush()
        line = b""
