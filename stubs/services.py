#!/usr/bin/env python3
"""Stand-in for the public web services the widget asks (what-is-my-IP services, ip-api.com and
ipinfo.io for the place, the connectivity probe, the speed-test servers), on 127.0.0.1, for a
machine without internet. The widget reaches it when NETWIDGET_SERVER points here, each request
with its own path and query. Every answer is computed from the request: the caller's address, a
place looked up in the table below, as many bytes as asked for, a count of the bytes received.

    python3 stubs/services.py [PORT]        (default 8790)
"""
import ipaddress
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

# Address ranges with their network: AS number, provider, city, country, country code.
PLACES = [
    ("127.0.0.0/8", 64500, "Петля этого компьютера", "Локалхост", "Россия", "RU"),
    ("192.0.2.0/24", 64501, "Тестовая сеть 1", "Москва", "Россия", "RU"),
    ("198.51.100.0/24", 64502, "Тестовая сеть 2", "Амстердам", "Нидерланды", "NL"),
    ("203.0.113.0/24", 64503, "Тестовая сеть 3", "Франкфурт", "Германия", "DE"),
]


def place(ip):
    try:
        a = ipaddress.ip_address(ip)
    except ValueError:
        return None
    for net, asn, isp, city, country, code in PLACES:
        if a.version == 4 and a in ipaddress.ip_network(net):
            return asn, isp, city, country, code
    return None


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body=b"", kind="text/plain; charset=utf-8"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def json(self, code, obj):
        self.answer(code, json.dumps(obj, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")

    def do_GET(self):
        url = urlparse(self.path)
        parts = [p for p in url.path.split("/") if p]
        if url.path in ("/", "/ip"):
            self.answer(200, (self.client_address[0] + "\n").encode())
        elif url.path == "/generate_204":
            self.answer(204)
        elif len(parts) == 2 and parts[0] == "json":
            # as ip-api.com: status success or fail, and only the fields asked for
            found = place(parts[1])
            fields = parse_qs(url.query).get("fields", ["status,country,city,isp"])[0].split(",")
            if found is None:
                self.json(200, {"status": "fail", "message": "reserved range", "query": parts[1]})
            else:
                asn, isp, city, country, code = found
                full = {"status": "success", "country": country, "countryCode": code, "city": city, "isp": isp, "as": "AS%d %s" % (asn, isp), "query": parts[1]}
                self.json(200, {k: v for k, v in full.items() if k in fields})
        elif len(parts) == 2 and parts[1] == "json":
            # as ipinfo.io: org is "AS<number> <name>", country its code
            found = place(parts[0])
            if found is None:
                self.json(404, {"error": {"title": "Wrong ip", "message": "Please provide a valid IP address"}})
            else:
                asn, isp, city, country, code = found
                self.json(200, {"ip": parts[0], "city": city, "country": code, "org": "AS%d %s" % (asn, isp)})
        elif url.path in ("/__down", "/100MB.zip"):
            size = int(parse_qs(url.query).get("bytes", [100 * 1024 * 1024])[0]) if url.path == "/__down" else 100 * 1024 * 1024
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(size))
            self.end_headers()
            chunk = bytes(65536)
            try:
                while size > 0:
                    self.wfile.write(chunk[:min(size, len(chunk))])
                    size -= len(chunk)
            except OSError:
                pass  # the speed test drops its requests when the window ends
        else:
            self.answer(404, b"not found\n")

    def do_POST(self):
        if urlparse(self.path).path not in ("/__up", "/upload.php"):
            self.answer(404, b"not found\n")
            return
        left, got = int(self.headers.get("Content-Length", 0)), 0
        try:
            while left > 0:
                n = len(self.rfile.read(min(left, 65536)))
                if n == 0:
                    break
                left, got = left - n, got + n
            self.answer(200, ("%d\n" % got).encode())
        except OSError:
            pass

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8790
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
