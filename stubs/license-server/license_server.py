#!/usr/bin/env python3
"""Stand-in for the SolvaRio licence server (the address in the LicenseClientOptions section).

It speaks the JSON protocol LicenseClient uses (POST <Uri>license, POST <Uri>hardware/attach,
answer {"data": ..., "error": ...}) and always refuses: every request gets an error answer,
which LicenseClientResponse.ThrowIfError turns into an exception. It never issues a licence.

    python3 stubs/license-server/license_server.py [--port 5080]   (binds 127.0.0.1 only)
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class RefusingHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            request = json.loads(self.read_body() or b'{}')
        except ValueError:
            request = {}
        serial = request.get('serialNumber', 'unknown') if isinstance(request, dict) else 'unknown'
        body = json.dumps({'data': None,
                           'error': f'License refused: serial number {serial} is not licensed ({self.path})'}).encode()
        self.send_response(403)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_body(self):
        if self.headers.get('Transfer-Encoding', '').lower() != 'chunked':
            return self.rfile.read(int(self.headers.get('Content-Length') or 0))
        body = b''
        while True:
            size = int(self.rfile.readline().strip().split(b';')[0], 16)
            chunk = self.rfile.read(size + 2)
            if size == 0:
                return body
            body += chunk[:-2]

    def log_message(self, fmt, *args):
        print('license-server: ' + fmt % args, flush=True)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=5080)
    args = parser.parse_args()
    server = ThreadingHTTPServer(('127.0.0.1', args.port), RefusingHandler)
    print(f'license-server listening on http://127.0.0.1:{server.server_address[1]}/', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
