#!/usr/bin/python3
# Stand-in for the release origin that FatturaPEC's UpdateService reads (UpdatePolicy.Origin), for
# tests on localhost only. It serves GET /fatturapec-update-v2.json: a manifest in the shape
# ReleaseAuthorization.Verify reads ({"payload": base64url JSON of the release, "signature": ...})
# offering version 99.0.0.0. The signature is not made with any real publisher key (none exists
# here), so the App reports the release as not authorised and installs nothing.
# Usage: update.py [PORT] (default 8081); point the App at it with FATTURAPEC_UPDATE_URL=http://localhost:PORT.
import base64, json, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()

now = int(time.time())
release = {"schema": 2, "product": "FatturaPEC", "channel": "stable", "available": True, "version": "99.0.0.0",
           "url": "https://localhost/FatturaPEC-99.0.0.0.msi", "sha256": "00" * 32, "sizeBytes": 1,
           "notes": "Versione di prova dello stand-in.", "publisherKey": "00" * 32,
           "publishedUtc": now, "expiresUtc": now + 30 * 86400}
MANIFEST = json.dumps({"payload": b64(json.dumps(release).encode()), "signature": b64(b"unsigned")}).encode()

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        found = self.path == "/fatturapec-update-v2.json"
        self.send_response(200 if found else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(MANIFEST) if found else 0))
        self.end_headers()
        if found:
            self.wfile.write(MANIFEST)

    def log_message(self, *args):
        pass

ThreadingHTTPServer(("localhost", int(sys.argv[1]) if len(sys.argv) > 1 else 8081), Handler).serve_forever()
