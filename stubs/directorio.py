#!/usr/bin/env python3
# Stand-in for the provider directory, the maker's service, which cannot be reached here.
# Usage: directorio.py <port> <provider list>. Listens on 127.0.0.1; GET /api/app/isp/<code> answers
# 200 with {"appUrl": "<url>"} for a listed code ({} when its line has no URL), 404 otherwise.
# The list is a plain text file: a code and its app URL a line.
import http.server, json, sys

port, listing = int(sys.argv[1]), sys.argv[2]
providers = {}
with open(listing, encoding="utf-8") as f:
    for line in f:
        parts = line.split(None, 1)
        if parts:
            providers[parts[0]] = parts[1].strip() if len(parts) > 1 else None


class Directory(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        prefix = "/api/app/isp/"
        code = self.path[len(prefix):] if self.path.startswith(prefix) else None
        if code not in providers:
            self.send_error(404)
            return
        url = providers[code]
        body = json.dumps({"appUrl": url} if url else {}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass  # no request log, so a caller need not read stderr


http.server.ThreadingHTTPServer(("127.0.0.1", port), Directory).serve_forever()
