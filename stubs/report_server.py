#!/usr/bin/env python3
# Stand-in for the vendor's crash-report server, which the desktop program's crash path
# (PayloadUploader.PostPayload) posts a report to.
# Usage: python3 stubs/report_server.py PORT FOLDER
# Listens on 127.0.0.1:PORT; each request with a body is one report, whatever its method and path
# (the program reads its method from its hidden string table): the body is saved as
# FOLDER/report-N.txt (N counting from 1) with the method and path in FOLDER/report-N.path, and
# the answer is 200. A request without a body gets 400.
import http.server
import os
import sys
import threading

port, folder = int(sys.argv[1]), sys.argv[2]
os.makedirs(folder, exist_ok=True)
lock = threading.Lock()


class Handler(http.server.BaseHTTPRequestHandler):
    def __getattr__(self, name):
        if name.startswith('do_'):
            return self.receive
        raise AttributeError(name)

    def receive(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if not body:
            self.send_error(400, 'empty report')
            return
        with lock:
            n = len([name for name in os.listdir(folder) if name.endswith('.txt')]) + 1
            with open(os.path.join(folder, 'report-%d.txt' % n), 'wb') as f:
                f.write(body)
            with open(os.path.join(folder, 'report-%d.path' % n), 'w') as f:
                f.write(self.command + ' ' + self.path)
        self.send_response(200)
        self.send_header('Content-Length', '2')
        self.end_headers()
        self.wfile.write(b'OK')


http.server.ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
