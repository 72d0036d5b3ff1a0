#!/usr/bin/env python3
"""Stands in for Polar's licence-key API (its customer-portal license-key endpoints) on this machine.

It knows no key and refuses everything: every activate, validate and deactivate gets the answer the
real API gives for a key it does not know, 404 {"error": "ResourceNotFound", "detail": "Not found"}.
Each request is logged to stderr (method, path, body).

    python3 stubs/license-server.py [port]   # binds 127.0.0.1; port 8765 unless given, 0 picks a free one
    DESKPET_LICENSE_API=http://127.0.0.1:8765 dotnet run --project src
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PREFIX = "/v1/customer-portal/license-keys/"


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        print(f"{self.command} {self.path} {body}", file=sys.stderr, flush=True)
        if self.path in (PREFIX + "activate", PREFIX + "validate", PREFIX + "deactivate"):
            self.answer(404, {"error": "ResourceNotFound", "detail": "Not found"})
        else:
            self.answer(404, {"detail": "Not Found"})

    do_GET = do_POST

    def answer(self, status, obj):
        data = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass  # each request is logged once, with its body, above


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Handler)
# The address on stdout tells a caller (the tests) where it listens and that it is ready.
print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
server.serve_forever()
