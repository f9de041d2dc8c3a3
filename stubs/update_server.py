#!/usr/bin/env python3
"""Stand-in for the EvriVan update server (the vendor's server, not reachable here).

The desktop program's UpdateChecker finds it through the EVRIVAN_UPDATE_URL environment
variable, e.g. EVRIVAN_UPDATE_URL=http://127.0.0.1:8765, and asks:
  GET /version  the latest version, as text (the VERSION argument)
  GET /setup    the installer for it (the bytes of the INSTALLER file, read at each request)

Usage: update_server.py PORT VERSION [INSTALLER]
Listens on 127.0.0.1 only. Without INSTALLER, /setup answers 404.
"""
import http.server
import sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == '/version':
            body = self.server.version.encode('ascii')
        elif self.path == '/setup' and self.server.installer:
            with open(self.server.installer, 'rb') as f:
                body = f.read()
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    server = http.server.HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    server.version = sys.argv[2]
    server.installer = sys.argv[3] if len(sys.argv) > 3 else None
    server.serve_forever()


if __name__ == '__main__':
    main()
