#!/usr/bin/env python3
# Server of the stand-in update service: serves a release folder written by publish.py over HTTPS
# on localhost port 8443, the address in src/updates.txt, with the self-signed certificate for
# localhost in tls-cert.pem. Mono trusts it after `cert-sync --user tls-cert.pem`. The query of
# latest.json?check=... is ignored and a missing file is 404.
# Usage: serve.py RELEASE_FOLDER
import functools, http.server, os, ssl, sys

here = os.path.dirname(os.path.abspath(__file__))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, "tls-cert.pem"), os.path.join(here, "tls-key.pem"))
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[1])
with http.server.ThreadingHTTPServer(("localhost", 8443), handler) as server:
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
