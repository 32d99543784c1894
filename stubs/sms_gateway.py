#!/usr/bin/env python3
"""Stand-in SMS gateway for trying UserAuthApi on one machine: it sends no SMS.

It listens on 127.0.0.1 (port 5055, or the first argument), takes the JSON
{"phone": ..., "message": ...} that SmsService posts, and prints each number
and text, so the passwords and codes the program sends can be read here.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        print(f"SMS to {body.get('phone')}: {body.get('message')}", flush=True)
        self.send_response(200)
        self.end_headers()

    def log_message(self, *args):
        pass


port = int(sys.argv[1]) if len(sys.argv) > 1 else 5055
HTTPServer(("127.0.0.1", port), Handler).serve_forever()
