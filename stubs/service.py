#!/usr/bin/env python3
"""Stand-in for the product's own web service (RemoteTransport.Root and the update download), which
can't be reached here.

- POST /api/pair: a pairing session (id, readToken, upload_url, expiresIn, qr_png: the upload link
  as a QR code PNG made by Debian's qrencode, Base64).
- GET /api/pair/{id} with X-Vibe-Token: {"payload": ...} once the phone uploaded, else
  {"status": "waiting"}; 410 once the session expired. DELETE /api/pair/{id} ends it.
- GET /pair/{id}: the upload page the phone opens; POST /pair/{id} stores what it sent as one of the
  payload kinds RemoteTransport.Source reads: {"type": "text", "text"}, {"type": "url", "url"},
  {"type": "account", "account": {"base", "user", "password"}}.
- GET /api/releases/windows: version (RELEASE-FOLDER/version.txt), downloadUrl and the sha256 of
  RELEASE-FOLDER/MelmeVex.Setup.exe, which GET /download/windows serves.

    python3 stubs/service.py RELEASE-FOLDER [--port 8766] [--expires 600]
"""
import argparse, base64, hashlib, json, os, secrets, subprocess, threading, time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs

PAGE = """<!doctype html><html lang="hu"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width">
<title>MelmeVex lista feltöltése</title></head><body><h1>Lista feltöltése</h1>%s
<form method="post"><h2>M3U-szöveg</h2><input type="hidden" name="kind" value="text"><textarea name="text" rows="8" cols="40"></textarea>
<p><button>Feltöltés</button></p></form>
<form method="post"><h2>Listacím</h2><input type="hidden" name="kind" value="url"><input name="url" size="40"><p><button>Feltöltés</button></p></form>
<form method="post"><h2>Xtream-fiók</h2><input type="hidden" name="kind" value="account">
<p>Szerver <input name="base"></p><p>Felhasználó <input name="user"></p><p>Jelszó <input name="password" type="password"></p>
<p><button>Feltöltés</button></p></form></body></html>"""


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def base(self):
        return "http://" + (self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_port)

    def send(self, status, body, kind="application/json"):
        data = body if isinstance(body, bytes) else (body if isinstance(body, str) else json.dumps(body, ensure_ascii=False)).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def session(self, identifier, token_needed=True):
        """The live session, or the error status: 404 unknown, 403 wrong token, 410 expired."""
        with self.server.lock:
            found = self.server.sessions.get(identifier)
            if found is None:
                return None, 404
            if token_needed and self.headers.get("X-Vibe-Token") != found["token"]:
                return None, 403
            if time.time() >= found["expires"]:
                del self.server.sessions[identifier]
                return None, 410
            return found, 200

    def do_POST(self):
        path = urlsplit(self.path).path
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        if path == "/api/pair":
            identifier, token = secrets.token_hex(8), secrets.token_urlsafe(24)
            upload = "%s/pair/%s" % (self.base(), identifier)
            png = subprocess.run(["qrencode", "-o", "-", "-t", "PNG", "-s", "8", upload], capture_output=True, check=True).stdout
            with self.server.lock:
                self.server.sessions[identifier] = {"token": token, "expires": time.time() + self.server.expires, "payload": None}
            return self.send(200, {"id": identifier, "readToken": token, "upload_url": upload, "expiresIn": self.server.expires,
                                   "qr_png": base64.b64encode(png).decode("ascii")})
        if path.startswith("/pair/"):
            found, status = self.session(path[len("/pair/"):], False)
            if found is None:
                return self.send(status, PAGE % "<p>Ez a QR-kód már nem érvényes.</p>", "text/html; charset=utf-8")
            form = {k: v[0] for k, v in parse_qs(body.decode("utf-8"), keep_blank_values=True).items()}
            kind = form.get("kind")
            if kind == "text":
                payload = {"type": "text", "text": form.get("text", "")}
            elif kind == "url":
                payload = {"type": "url", "url": form.get("url", "")}
            elif kind == "account":
                payload = {"type": "account", "account": {"base": form.get("base", ""), "user": form.get("user", ""), "password": form.get("password", "")}}
            else:
                return self.send(400, PAGE % "<p>Ismeretlen feltöltés.</p>", "text/html; charset=utf-8")
            with self.server.lock:
                found["payload"] = payload
            return self.send(200, PAGE % "<p>Feltöltve. A lejátszó hamarosan betölti.</p>", "text/html; charset=utf-8")
        self.send(404, {})

    def do_GET(self):
        path = urlsplit(self.path).path
        if path.startswith("/api/pair/"):
            found, status = self.session(path[len("/api/pair/"):])
            if found is None:
                return self.send(status, {"error": status})
            return self.send(200, {"payload": found["payload"]} if found["payload"] is not None else {"status": "waiting"})
        if path.startswith("/pair/"):
            found, status = self.session(path[len("/pair/"):], False)
            return self.send(200 if found else status, PAGE % ("" if found else "<p>Ez a QR-kód már nem érvényes.</p>"), "text/html; charset=utf-8")
        setup = os.path.join(self.server.release, "MelmeVex.Setup.exe")
        if path == "/api/releases/windows":
            with open(os.path.join(self.server.release, "version.txt"), encoding="utf-8") as f:
                version = f.read().strip()
            with open(setup, "rb") as f:
                digest = hashlib.sha256(f.read()).hexdigest()
            return self.send(200, {"version": version, "downloadUrl": self.base() + "/download/windows", "sha256": digest})
        if path == "/download/windows":
            with open(setup, "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        self.send(404, {})

    def do_DELETE(self):
        path = urlsplit(self.path).path
        if path.startswith("/api/pair/"):
            found, status = self.session(path[len("/api/pair/"):])
            if found is None:
                return self.send(status, {"error": status})
            with self.server.lock:
                self.server.sessions.pop(path[len("/api/pair/"):], None)
            return self.send(200, {})
        self.send(404, {})


def main():
    parser = argparse.ArgumentParser(description="MelmeVex service stand-in")
    parser.add_argument("release")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8766)
    parser.add_argument("--expires", type=int, default=600)
    args = parser.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    server.release, server.expires, server.sessions, server.lock = os.path.abspath(args.release), args.expires, {}, threading.Lock()
    print("service on http://%s:%d" % (args.host, server.server_port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
