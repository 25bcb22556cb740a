#!/usr/bin/env python3
"""Stand-in for QuaroTia's licence server: not the real one, which is not rebuilt here.

It listens on loopback and refuses every key: any request to /validate is answered
403 "invalid". Start it with a port (0 picks a free one); it prints the port it took, then
point the program at it with QUAROTIA_LICENSE_SERVER=http://127.0.0.1:PORT.
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        self.send_response(403)
        self.send_header("Content-Type", "text/plain")
        self.end_headers()
        self.wfile.write(b"invalid")

    do_GET = do_POST = answer

    def log_message(self, *args):
        pass


server = HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Refuse)
print(server.server_address[1], flush=True)
server.serve_forever()
