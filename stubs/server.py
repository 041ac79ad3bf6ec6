#!/usr/bin/env python3
"""Stand-in for the voicemail web server, which can't be had here.

Serves a folder's files as they are (config file, agent window text, ad text, audio), with
Last-Modified. A request of .../AUDIO/<agent>.md5 is answered from the files in that AUDIO
folder whose names start with "<agent>.": one line "<file name> <md5 of its bytes>" each.

    python3 stubs/server.py PORT FOLDER
"""
import hashlib
import os
import sys
from functools import partial
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    def do_GET(self):
        path = self.translate_path(self.path)
        folder, name = os.path.split(path)
        if not (name.endswith(".md5") and os.path.basename(folder) == "AUDIO"):
            return super().do_GET()
        if not os.path.isdir(folder):
            return self.send_error(404)
        prefix = name[:-len("md5")]
        lines = ""
        for entry in sorted(os.listdir(folder)):
            if entry.startswith(prefix) and entry != name:
                with open(os.path.join(folder, entry), "rb") as f:
                    lines += "%s %s\n" % (entry, hashlib.md5(f.read()).hexdigest())
        body = lines.encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port, folder = int(sys.argv[1]), sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", port), partial(Handler, directory=folder)).serve_forever()
