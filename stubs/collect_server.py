#!/usr/bin/env python3
"""Stand-in for the analytics collection service: listens on loopback and, for each hit POSTed
to it, prints the User-Agent and the hit's fields as received, then answers with success.

Usage: python3 stubs/collect_server.py [PORT]   (default 8080)
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl


class CollectHandler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8')
        print(self.headers.get('User-Agent'), dict(parse_qsl(body)), flush=True)
        self.send_response(200)
        self.send_header('Content-Length', '0')
        self.end_headers()

    def log_message(self, *args):
        pass


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
HTTPServer(('127.0.0.1', port), CollectHandler).serve_forever()
