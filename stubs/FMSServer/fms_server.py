#!/usr/bin/env python3
"""Stand-in for the FMS cloud server (which can't be had here), on 127.0.0.1.

POST <path>: answers 401 unless the Authorization header is "Bearer <token>", 400 for a --refuse path, 200 otherwise; every request it
took is appended as one JSON line (time, path, status, body) to the --requests file.
GET <path ending in checkClientUpdate>: the update description that AutoUpdater reads (--update-version, --update-package).
GET /update/<name>: the update package.
"""
import argparse, datetime, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = None


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type='text/plain'):
        data = body.encode() if isinstance(body, str) else body
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8')
        status = 200 if self.headers.get('Authorization') == 'Bearer ' + args.token else 401
        if status == 200 and self.path in args.refuse:
            status = 400
        try:
            body = json.loads(raw)
        except ValueError:
            body = raw
        with open(args.requests, 'a') as f:
            f.write(json.dumps({'time': datetime.datetime.now().isoformat(), 'path': self.path, 'status': status, 'body': body}) + '\n')
        self.answer(status, {200: 'OK', 400: 'Refused'}.get(status, 'Unauthorized'))

    def do_GET(self):
        path = self.path.split('?')[0]
        package = os.path.basename(args.update_package) if args.update_package else 'FleetViewClient.zip'
        if path.endswith('/checkClientUpdate'):
            xml = ('<?xml version="1.0" encoding="UTF-8"?><item><version>%s</version><url>/update/%s</url>'
                   '<mandatory>false</mandatory></item>' % (args.update_version, package))
            self.answer(200, xml, 'application/xml')
        elif path == '/update/' + package and args.update_package:
            with open(args.update_package, 'rb') as f:
                self.answer(200, f.read(), 'application/octet-stream')
        else:
            self.answer(404, 'Not found')

    def log_message(self, *a):
        pass


if __name__ == '__main__':
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument('--port', type=int, default=8080)
    parser.add_argument('--token', default='vessel-token')
    parser.add_argument('--requests', default='fms-requests.jsonl')
    parser.add_argument('--update-version', default='0.0.0.0', help='version the update description offers')
    parser.add_argument('--update-package', help='file served as the update package')
    parser.add_argument('--refuse', action='append', default=[], help='POST path answered 400 (repeatable)')
    args = parser.parse_args()
    ThreadingHTTPServer(('127.0.0.1', args.port), Handler).serve_forever()
