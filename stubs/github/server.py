#!/usr/bin/env python3
"""Stand-in for GitHub (raw.githubusercontent.com and github.com release downloads) over HTTPS.

An HTTP proxy on 127.0.0.1 that the launcher reaches through the http_proxy setting. It accepts
CONNECT host:443, answers TLS with a certificate for github.com and raw.githubusercontent.com
signed by a local CA that it makes once (and hands to Mono with cert-sync --user), and serves
ROOT/<host>/<path> from a folder that publish.py fills.

    python3 server.py ROOT [--port N]   (prints "listening on 127.0.0.1:N" once it is ready)

It stops by itself when the program that started it ends.
"""
import argparse, os, ssl, subprocess, sys, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOSTS = ("github.com", "raw.githubusercontent.com")
CA_DIR = os.path.join(os.path.expanduser("~"), ".cache", "github-stand-in")


def certificates():
    """Makes the CA and the site certificate on first use; returns the site certificate files."""
    site_crt, site_key = os.path.join(CA_DIR, "site.crt"), os.path.join(CA_DIR, "site.key")
    if os.path.exists(site_crt):
        return site_crt, site_key
    os.makedirs(CA_DIR, exist_ok=True)
    ca_crt, ca_key = os.path.join(CA_DIR, "ca.crt"), os.path.join(CA_DIR, "ca.key")
    ext = os.path.join(CA_DIR, "site.ext")
    with open(ext, "w") as f:
        f.write("subjectAltName=" + ",".join("DNS:" + h for h in HOSTS) + "\nextendedKeyUsage=serverAuth\n")
    run = lambda *args: subprocess.run(("openssl",) + args, check=True, capture_output=True)
    run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", ca_key, "-out", ca_crt, "-days", "3650",
        # A subject of its own per CA: cert-sync files certificates by subject hash, and one made
        # again under the same subject would only replace the old file without being trusted.
        "-subj", "/CN=GitHub stand-in CA " + os.urandom(4).hex(), "-addext", "basicConstraints=critical,CA:TRUE",
        "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    subprocess.run(["cert-sync", "--user", ca_crt], check=True, capture_output=True)
    # The site certificate is written last, so a run that stopped before Mono trusted the CA
    # starts over.
    csr = os.path.join(CA_DIR, "site.csr")
    run("req", "-newkey", "rsa:2048", "-nodes", "-keyout", site_key, "-out", csr, "-subj", "/CN=" + HOSTS[0])
    run("x509", "-req", "-in", csr, "-CA", ca_crt, "-CAkey", ca_key, "-CAcreateserial", "-out", site_crt,
        "-days", "825", "-extfile", ext)
    return site_crt, site_key


class FileHandler(BaseHTTPRequestHandler):
    """Serves GET requests inside one tunnel; the host is the one the tunnel was opened to."""
    protocol_version = "HTTP/1.1"

    def __init__(self, request, address, server, host):
        self.host = host
        super().__init__(request, address, server)

    def do_GET(self):
        parts = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).split("/")
        path = os.path.join(self.server.root, self.host, *parts)
        if ".." in parts or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


class ProxyHandler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        host, _, port = self.path.partition(":")
        if host not in HOSTS or port != "443":
            self.send_error(403)
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        try:
            tunnel = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            self.close_connection = True
            return
        FileHandler(tunnel, self.client_address, self.server, host)
        self.close_connection = True

    def log_message(self, *args):
        pass


def stop_with_parent():
    """Ends the server once the program that started it has gone, so a test run leaves none behind."""
    parent = os.getppid()
    while os.getppid() == parent:
        time.sleep(1)
    os._exit(0)


def main():
    parser = argparse.ArgumentParser(description="GitHub stand-in proxy")
    parser.add_argument("root", help="folder with <host>/<path> files, as publish.py writes them")
    parser.add_argument("--port", type=int, default=8443)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), ProxyHandler)
    server.daemon_threads = True
    server.root = os.path.abspath(args.root)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(*certificates())
    threading.Thread(target=stop_with_parent, daemon=True).start()
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
