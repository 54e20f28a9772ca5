#!/usr/bin/env python3
"""Stand-in for the hub's news and notices feeds (hub.example/api/hub/news and /notices).

Serves <dir>/news.json at /news and <dir>/notices.json at /notices on 127.0.0.1:<port>, whatever the
query; a file that is missing answers 204, a file holding only a status number answers that status.
Point the hub at it with SOLVARO_NEWS_URL=http://127.0.0.1:<port>/news and
SOLVARO_NOTICES_URL=http://127.0.0.1:<port>/notices. Usage: feed.py <port> <dir>
"""
import http.server
import os
import sys

PORT, ROOT = int(sys.argv[1]), sys.argv[2]


class Feed(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.split("?")[0].strip("/")
        path = os.path.join(ROOT, name + ".json")
        if name not in ("news", "notices") or not os.path.exists(path):
            self.send_response(204)
            self.end_headers()
            return
        with open(path, "rb") as f:
            body = f.read()
        if body.strip().isdigit():
            self.send_response(int(body.strip()))
            self.end_headers()
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        with open(os.path.join(ROOT, "requests.log"), "a") as f:
            f.write("%s %s\n" % (self.path, self.headers.get("X-SolvaRo-Modules", "")))


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Feed).serve_forever()
