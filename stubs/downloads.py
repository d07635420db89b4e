#!/usr/bin/env python3
"""Stand-in for the Box downloads server (downloads.example), which this machine can't reach.
python3 stubs/downloads.py ROOT PORT listens on 127.0.0.1:PORT as the proxy that http_proxy names:
it answers a CONNECT with 200, then serves that connection over TLS as downloads.example
(downloads.example.crt and .key beside this file); a GET sends the file at that path below ROOT, or 404."""
import functools, http.server, os, ssl, sys

here = os.path.dirname(os.path.abspath(__file__))
tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.load_cert_chain(os.path.join(here, 'downloads.example.crt'), os.path.join(here, 'downloads.example.key'))


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile('rb')
        self.wfile = self.connection.makefile('wb')
        self.close_connection = False


root, port = sys.argv[1], int(sys.argv[2])
http.server.ThreadingHTTPServer(('127.0.0.1', port), functools.partial(Handler, directory=root)).serve_forever()
