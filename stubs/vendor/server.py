#!/usr/bin/env python3
"""Stand-in for the vendor's web service at stickers-vendor.example (HTTPS on 127.0.0.1:443).

Serves the import policy, the update manifest (signed with this stand-in's own key, which the
program rightly refuses), a keyword search over a small catalog of sample stickers, and the
sticker images. Settings, as files in the state folder (setup.sh makes it):
  import-off         the policy answers enabled: false
  fail-next-search   the next search request fails with 503 (the file is then removed); a page
                     number in the file makes it the next request for that page
Every request is logged to requests.log there.
"""
import base64, json, os, ssl, subprocess, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

STATE = sys.argv[1] if len(sys.argv) > 1 else os.path.expanduser("~/.cache/wxsticker-stubs/vendor")
SAMPLES = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "samples")
BASE = "https://stickers-vendor.example/api/v1/wechat-stickers/"
PER_PAGE = 4
KEYWORDS = {
    "开心": range(1, 11), "熊猫头": (1, 3, 5, 7, 9, 11), "谢谢": (2, 4, 12), "加油": (6, 8), "摸鱼": (11, 12),
}
CATALOG = sorted(f for f in os.listdir(SAMPLES) if f.startswith("hit"))


def search(word, page):
    hits = sorted({n for key, numbers in KEYWORDS.items() if word and (word in key or key in word) for n in numbers})
    names = [CATALOG[n - 1] for n in hits]
    chunk = names[(page - 1) * PER_PAGE: page * PER_PAGE]
    items = [{"image_id": os.path.splitext(n)[0], "image_url": BASE + "images/" + n, "extension": n.rsplit(".", 1)[1]} for n in chunk]
    return {"items": items, "has_more": page * PER_PAGE < len(names)}


def manifest(nonce):
    payload = json.dumps({
        "request_nonce": nonce, "product": "SiWechatStickers.Free", "schema": 1,
        "download_url": "https://stickers-vendor.example/wxyy/download", "server_time": int(time.time()),
        "enabled": True, "version": 2, "size": 4096, "sha256": "0" * 64,
    }).encode()
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(STATE, "sign.pem")],
                               input=payload, capture_output=True, check=True).stdout
    return {"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(signature).decode()}


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, kind="application/json; charset=utf-8"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        with open(os.path.join(STATE, "requests.log"), "a") as log:
            log.write("%s GET %s\n" % (time.strftime("%H:%M:%S"), self.path))
        path = url.path[len("/api/v1/wechat-stickers/"):] if url.path.startswith("/api/v1/wechat-stickers/") else None
        if path == "policy":
            on = not os.path.exists(os.path.join(STATE, "import-off"))
            self.send(200, {"enabled": on, "max_side": 120, "gif_quality": 80, "frame_step": 2, "max_bytes": 512 * 1024})
        elif path == "update":
            self.send(200, manifest(self.headers.get("X-Nonce", "")))
        elif path == "search":
            query = parse_qs(url.query)
            page = max(1, int(query.get("page", ["1"])[0]))
            flag = os.path.join(STATE, "fail-next-search")
            if os.path.exists(flag):
                with open(flag) as f:
                    wanted = f.read().strip()
                if wanted in ("", str(page)):
                    os.remove(flag)
                    return self.send(503, {"error": "unavailable"})
            self.send(200, search(query.get("q", [""])[0].strip(), page))
        elif path and path.startswith("images/") and os.path.basename(path) in CATALOG:
            name = os.path.basename(path)
            with open(os.path.join(SAMPLES, name), "rb") as f:
                self.send(200, f.read(), "image/" + name.rsplit(".", 1)[1])
        else:
            self.send(404, {"error": "not found"})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(STATE, "server.crt"), os.path.join(STATE, "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
