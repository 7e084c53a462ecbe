#!/usr/bin/env python3
"""Stand-in for the Daldetra service (https://daldetraglobal.example/), which can't be reached here.

An HTTPS server on 127.0.0.1:443 that answers each GET with the file at that path under a data
folder, as application/json, and a missing file with 404 and a JSON message. The data is the
caller's. Usage: python3 stubs/service.py DATA_FOLDER CERT_PEM KEY_PEM
"""
import http.server
import json
import os
import ssl
import sys
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        file = os.path.realpath(os.path.join(DATA, path.lstrip("/")))
        if file.startswith(DATA + os.sep) and os.path.isfile(file):
            with open(file, "rb") as handle:
                self.answer(200, handle.read())
        else:
            self.answer(404, json.dumps({"message": "Not found: " + path}).encode())

    def answer(self, status, body):
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    DATA = os.path.realpath(sys.argv[1])
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[2], sys.argv[3])
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
