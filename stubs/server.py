#!/usr/bin/env python3
"""Stand-in for the launcher's update server: serves a folder over HTTP on 127.0.0.1.

Usage: server.py FOLDER PORT [BYTES_PER_SECOND]
A request with "Range: bytes=N-" is answered from byte N with status 206 and a Content-Range header
"bytes N-LAST/TOTAL". Query strings are ignored. BYTES_PER_SECOND (0: no limit) slows
every body so that a download can be paused by hand.
"""
import http.server
import os
import sys
import time
import urllib.parse

ROOT = os.path.abspath(sys.argv[1])
PORT = int(sys.argv[2])
RATE = int(sys.argv[3]) if len(sys.argv) > 3 else 0
CHUNK = 4096


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = os.path.join(ROOT, urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).lstrip("/"))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        size = os.path.getsize(path)
        start = 0
        ranged = self.headers.get("Range", "").startswith("bytes=")
        if ranged:
            start = int(self.headers["Range"][6:].split("-")[0] or 0)
            if start > size:
                self.send_error(416)
                return
        self.send_response(206 if ranged else 200)
        self.send_header("Content-Length", str(size - start))
        if ranged:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, size - 1, size))
        self.end_headers()
        with open(path, "rb") as body:
            body.seek(start)
            while True:
                data = body.read(CHUNK)
                if not data:
                    break
                try:
                    self.wfile.write(data)
                except (BrokenPipeError, ConnectionResetError):
                    return
                if RATE:
                    time.sleep(len(data) / RATE)

    def log_message(self, fmt, *args):
        sys.stderr.write("server: " + fmt % args + "\n")


server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
server.daemon_threads = True
print("serving %s on 127.0.0.1:%d" % (ROOT, PORT), flush=True)
server.serve_forever()
