#!/usr/bin/env python3
"""Stand-in for the remote theme service, which can't be had here.

Serves on 127.0.0.1 at the port given on the command line. GET /{theme}/{layout} and GET /{view}
answer with the JSON that domain.theme reads, built from themes/{path}.html (empty path segments
are skipped); Js and Css list the @-prefixed URLs of the .js and .css files of the same name
beside it. A path that names a file under themes/ serves that file; any other path is a 404."""
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "themes")
PORT = int(sys.argv[1])
BASE = "http://127.0.0.1:%d" % PORT


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = [p for p in self.path.split("?")[0].split("/") if p]
        path = os.path.join(ROOT, *parts)
        if os.path.isfile(path):
            return self.answer(200, "text/css" if path.endswith(".css") else "text/javascript", open(path, "rb").read())
        if not os.path.isfile(path + ".html"):
            return self.answer(404, "text/plain", b"not found")
        folder = "/".join([BASE] + parts[:-1])
        files = lambda ext: ["@%s/%s.%s" % (folder, parts[-1], ext)] if os.path.isfile("%s.%s" % (path, ext)) else []
        body = {"Code": 200, "Html": open(path + ".html", encoding="utf-8").read(), "Details": "",
                "UrlTheme": folder, "UrlCss": BASE + "/css", "UrlJs": BASE + "/js",
                "UrlView": folder, "Js": files("js"), "Css": files("css")}
        self.answer(200, "application/json", json.dumps(body).encode())

    def answer(self, code, kind, data):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
