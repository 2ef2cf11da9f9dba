#!/usr/bin/env python3
# Stand-in for the ECB euro reference-rate feed (eurofxref-hist.xml) read by EcbExchangeRates.
# It is not the ECB: the rates are made up. Point the program at it with
#   FATTURAPEC_ECB_URL=http://127.0.0.1:<port>/eurofxref-hist.xml
# Usage: ecb_feed.py [port] [rates.xml]
# With a rates file every request gets that file; without one it serves the last 10 days
# (weekdays only) with fixed made-up HUF and PLN rates, in the shape the program parses.
import datetime
import http.server
import sys

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
FILE = sys.argv[2] if len(sys.argv) > 2 else None
NS = "http://www.ecb.int/vocabulary/2002-08-01/eurofxref"


def made_up_feed():
    today = datetime.date.today()
    days = [today - datetime.timedelta(days=n) for n in range(10)]
    cubes = "".join(
        f'<Cube time="{d.isoformat()}"><Cube currency="HUF" rate="395.12"/><Cube currency="PLN" rate="4.2875"/></Cube>'
        for d in days if d.weekday() < 5)
    return ('<?xml version="1.0" encoding="UTF-8"?>'
            '<gesmes:Envelope xmlns:gesmes="http://www.gesmes.org/xml/2002-08-01" xmlns="' + NS + '">'
            '<gesmes:subject>Reference rates</gesmes:subject>'
            '<gesmes:Sender><gesmes:name>Stand-in feed (made-up rates)</gesmes:name></gesmes:Sender>'
            '<Cube>' + cubes + '</Cube></gesmes:Envelope>').encode("utf-8")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = open(FILE, "rb").read() if FILE else made_up_feed()
        self.send_response(200)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
