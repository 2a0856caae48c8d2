#!/usr/bin/env python3
"""Stand-in (d) for the StreamTag account (licence) service.

It refuses every request, whatever the method and path, with 403 and a JSON body
{"error": "..."} naming what was refused. It makes no key and signs nothing, so the
companion can never get a lease or a print authorization from it.

Start:  python3 stubs/account-service/refusing_account_service.py PORT
Point the companion at it:  --Licensing:ApiBaseUrl=http://127.0.0.1:PORT/
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class RefuseEverything(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def __getattr__(self, name):
        if name.startswith("do_"):
            return self.refuse
        raise AttributeError(name)

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                self.rfile.read(size + 2)
                if size == 0:
                    return
        self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def refuse(self):
        self.read_body()
        body = json.dumps({
            "error": f"The account service refused {self.command} {self.path}: this stand-in refuses every request."
        }).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1])
    server = ThreadingHTTPServer(("127.0.0.1", port), RefuseEverything)
    print(f"Account-service stand-in refusing every request on http://127.0.0.1:{port}/", flush=True)
    server.serve_forever()
