#!/usr/bin/env python3
"""STAND-IN for the shop's web application, which can't be had here: a small https server on
127.0.0.1 that serves one page with a <title> and some text at every path. Its self-signed
certificate is made with openssl when it starts, in a temporary folder that is removed once the
server has loaded it.

    python3 stubs/sunucu.py [PORT]      (8443 when no port is given)
"""
import http.server, shutil, ssl, subprocess, sys, tempfile, os

SAYFA = """<!doctype html>
<html><head><meta charset="utf-8"><title>Satış</title></head>
<body><h1>Satış</h1><p>Sepet boş. Barkodu okutun ya da ürün arayın.</p></body></html>
""".encode("utf-8")


class Isleyici(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(SAYFA)))
        self.end_headers()
        self.wfile.write(SAYFA)

    def log_message(self, *args):
        pass


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8443
    klasor = tempfile.mkdtemp()
    anahtar, sertifika = os.path.join(klasor, "anahtar.pem"), os.path.join(klasor, "sertifika.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1",
                    "-subj", "/CN=127.0.0.1", "-keyout", anahtar, "-out", sertifika],
                   check=True, capture_output=True)
    baglam = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    baglam.load_cert_chain(sertifika, anahtar)
    shutil.rmtree(klasor)
    sunucu = http.server.ThreadingHTTPServer(("127.0.0.1", port), Isleyici)
    sunucu.socket = baglam.wrap_socket(sunucu.socket, server_side=True)
    print("hazır: https://127.0.0.1:%d/" % port, flush=True)
    sunucu.serve_forever()


if __name__ == "__main__":
    main()
