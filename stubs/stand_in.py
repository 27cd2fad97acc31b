#!/usr/bin/env python3
"""What the two AI-subtitle server stand-ins share (whisper_server.py, llama_server.py): the HTTP
plumbing of a JSON server with a /health check, and the start-up of whisper.cpp's and llama.cpp's
servers (-m model, --host, --port; no start without the model file)."""
import argparse
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def read_body(handler):
    """The request body, sent with a length or chunked (as .NET's JSON content is)."""
    if handler.headers.get("Transfer-Encoding", "").lower() != "chunked":
        return handler.rfile.read(int(handler.headers.get("Content-Length", 0)))
    body = b""
    while True:
        size = int(handler.rfile.readline().split(b";")[0].strip(), 16)
        if size == 0:
            handler.rfile.readline()
            return body
        body += handler.rfile.read(size)
        handler.rfile.readline()


class JsonHandler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    name = "stand-in"

    def answer(self, code, payload):
        body = json.dumps(payload, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.rstrip("/") == "/health":
            self.answer(200, {"status": "ok"})
        else:
            self.answer(404, {"error": "not found"})

    def log_message(self, format, *args):
        sys.stderr.write(self.name + ": " + (format % args) + "\n")


def serve(handler, model_error, exit_code):
    options = argparse.ArgumentParser()
    options.add_argument("-m", "--model", required=True)
    options.add_argument("--host", default="127.0.0.1")
    options.add_argument("--port", type=int, default=8080)
    known, _ = options.parse_known_args()
    if not os.path.isfile(known.model):
        sys.stderr.write(model_error % known.model + "\n")
        sys.exit(exit_code)
    ThreadingHTTPServer((known.host, known.port), handler).serve_forever()
