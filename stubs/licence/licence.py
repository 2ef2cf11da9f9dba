#!/usr/bin/python3
# Stand-in for the vendor's licence and purchase service (FatturaPEC's LicenseConnection, base URL
# .../api/), for tests on localhost only. It never issues a licence: activation is always refused
# (403 code_inactive), renewal is refused (403, which the client records as revoked), a purchase
# start answers with a checkout link, its status is always "unpaid" and a cancel is confirmed.
# Usage: licence.py [PORT] (default 8443). With LICENCE_CERT and LICENCE_KEY (PEM files, e.g. the
# localhost certificate of stubs/mail: $FATTURAPA_MAIL_DIR/ca/server.crt/.key) it serves HTTPS, which
# LicenseConnection requires; point the App at it with FATTURAPEC_LICENSE_URL=https://localhost:PORT.
import json, os, re, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        # HttpClient's PostAsJsonAsync sends its JSON chunked, with no Content-Length.
        if "chunked" not in self.headers.get("Transfer-Encoding", "").lower():
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        while self.rfile.readline() not in (b"\r\n", b"\n", b""):
            pass
        return data

    def do_POST(self):
        request = json.loads(self.body() or b"{}")
        path = self.path.rstrip("/")
        if path == "/api/activate":
            return self.reply(403, {"code": "code_inactive"})
        if path == "/api/renew":
            return self.reply(403, {"code": "revoked"})
        if path == "/api/purchase/start":
            return self.reply(200, {"ok": "true", "paymentUrl": "https://checkout.velmora.example/pay/" + request.get("purchaseId", "")})
        match = re.fullmatch(r"/api/purchase/([0-9a-f]{32})/(status|cancel)", path)
        if match:
            return self.reply(200, {"ok": "true", "status": "unpaid" if match.group(2) == "status" else "cancelled"})
        self.reply(404, {"code": "not_found"})

    def log_message(self, *args):
        pass

server = ThreadingHTTPServer(("localhost", int(sys.argv[1]) if len(sys.argv) > 1 else 8443), Handler)
if os.environ.get("LICENCE_CERT"):
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.environ["LICENCE_CERT"], os.environ["LICENCE_KEY"])
    server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
