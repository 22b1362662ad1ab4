#!/usr/bin/env python3
# Stand-in for the web server's post_dvs.php that "Stream Data to Cloud" posts to: accepts the
# JSON array of units, prints one line per unit and answers 200. Argument: the port on 127.0.0.1.
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        for unit in json.loads(body):
            print(unit['MacAddress'], unit['Reading'], unit['Temperature'], unit['Timestamp'], flush=True)
        self.send_response(200)
        self.end_headers()

    def log_message(self, format, *args):
        pass


HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
