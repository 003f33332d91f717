#!/usr/bin/env python3
"""Stand-in for a Gundi destination's v2 API, for tests and local tries.

POST /v2/observations/ takes a JSON list of observations; the `apikey` header must be one of the
keys given at start (401 otherwise). Every accepted observation is kept with the key it came
with: GET /v2/observations/ with the same header lists those of that key.

    python3 gundi_stub.py --port 5199 --keys key-one,key-two
"""
import argparse
import json
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

received = {}
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def _key(self):
        key = self.headers.get("apikey")
        if key not in self.server.keys:
            self._answer(401, {"detail": "Invalid API key."})
            return None
        return key

    def _answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            chunk = self.rfile.read(size + 2)  # the chunk and its CRLF
            if size == 0:
                return body
            body += chunk[:-2]

    def do_POST(self):
        if self.path.rstrip("/") != "/v2/observations":
            return self._answer(404, {"detail": "Not found."})
        body = self._body()
        key = self._key()
        if key is None:
            return
        try:
            observations = json.loads(body or b"[]")
        except ValueError:
            return self._answer(400, {"detail": "Body is not JSON."})
        if not isinstance(observations, list):
            return self._answer(400, {"detail": "Expected a list of observations."})
        with lock:
            received.setdefault(key, []).extend(observations)
        self._answer(201, {"accepted": len(observations)})

    def do_GET(self):
        if self.path.rstrip("/") != "/v2/observations":
            return self._answer(404, {"detail": "Not found."})
        key = self._key()
        if key is not None:
            with lock:
                self._answer(200, received.get(key, []))

    def log_message(self, fmt, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=5199)
    parser.add_argument("--keys", required=True, help="comma-separated API keys to accept")
    args = parser.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.keys = set(k for k in args.keys.split(",") if k)
    print(f"Gundi stand-in on http://{args.host}:{args.port}/ with {len(server.keys)} key(s)", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
