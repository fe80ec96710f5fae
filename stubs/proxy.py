#!/usr/bin/env python3
"""Stand-in for the Teams configuration service and its download CDN (not the real services).

An HTTP proxy on 127.0.0.1 that the program reaches through HTTPS_PROXY. For each CONNECT it
answers TLS with a certificate for that host, signed by a CA made at start (openssl), which the
program trusts through SSL_CERT_FILE. It answers from a data folder laid out by host and path:
  - a request with a query (a config request) from <data>/<host><path>/<environment>-<audienceGroup>.json,
    or with {} (no BuildSettings) where that file is missing;
  - any other request (a CDN file) from <data>/<host><path>, HEAD or GET, with Content-Length and
    Last-Modified from the file, or 404.
It never connects anywhere, and logs one line per request.

Usage: proxy.py PORT DATA_DIR STATE_DIR   (writes STATE_DIR/ca.pem, the CA to trust)
"""
import email.utils
import os
import ssl
import subprocess
import sys
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, DATA, STATE = int(sys.argv[1]), os.path.abspath(sys.argv[2]), os.path.abspath(sys.argv[3])
CA_KEY, CA_CERT = os.path.join(STATE, "ca.key"), os.path.join(STATE, "ca.pem")
contexts, contexts_lock = {}, threading.Lock()


def make_certificate(key, cert, subject, *options):
    """A new EC key and a certificate for it, valid two days: self-signed, or signed as the options say."""
    subprocess.run(["openssl", "req", "-x509", "-new", "-nodes", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1",
                    "-keyout", key, "-out", cert, "-days", "2", "-subj", subject, *options], check=True, capture_output=True)


def context_for(host):
    """A TLS server context with a certificate for host, made once and signed by the CA."""
    with contexts_lock:
        if host not in contexts:
            key, cert = os.path.join(STATE, host + ".key"), os.path.join(STATE, host + ".pem")
            make_certificate(key, cert, "/CN=" + host, "-addext", "subjectAltName=DNS:" + host, "-CA", CA_CERT, "-CAkey", CA_KEY)
            context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            context.load_cert_chain(cert, key)
            contexts[host] = context
        return contexts[host]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    host = None

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.host or "-", fmt % args))
        sys.stderr.flush()

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        self.send_response(200, "Connection established")
        self.end_headers()
        # From here on this handler reads the requests inside the tunnel.
        self.connection = context_for(host).wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.host = host
        self.close_connection = False

    def answer(self, send_body):
        status, body, headers = 404, b"", {}
        if self.host is None:
            status = 405  # only tunnels (CONNECT) are served
        else:
            url = urllib.parse.urlsplit(self.path)
            path = os.path.normpath(os.path.join(DATA, self.host + urllib.parse.unquote(url.path)))
            if url.query:
                query = urllib.parse.parse_qs(url.query)
                name = "%s-%s.json" % (query.get("environment", [""])[0], query.get("audienceGroup", [""])[0])
                answer = os.path.join(path, name)
                body = open(answer, "rb").read() if os.path.isfile(answer) else b"{}"
                status, headers = 200, {"Content-Type": "application/json"}
            elif path.startswith(DATA + os.sep) and os.path.isfile(path):
                body = open(path, "rb").read()
                status, headers = 200, {"Last-Modified": email.utils.formatdate(os.path.getmtime(path), usegmt=True)}
        self.send_response(status)
        for name, value in headers.items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if send_body:
            self.wfile.write(body)
        self.wfile.flush()

    def do_GET(self):
        self.answer(True)

    def do_HEAD(self):
        self.answer(False)


os.makedirs(STATE, exist_ok=True)
make_certificate(CA_KEY, CA_CERT + ".new", "/CN=Teams stand-in CA",
                 "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign")
server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
os.replace(CA_CERT + ".new", CA_CERT)  # ca.pem appears once the proxy listens
server.serve_forever()
