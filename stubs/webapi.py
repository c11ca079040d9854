#!/usr/bin/env python3
# Stand-in for the maker's web API (sign-in, licence, catalogue, icons, web pages) and for
# Microsoft's downloads of winget. Run: python3 webapi.py PORT; it listens on 127.0.0.1 only.
# As a stand-in for the licence server it always answers "not licensed".
import io, json, os, secrets, struct, sys, zipfile, zlib
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
TOKENS = os.path.join(os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"), "webapi-stub", "tokens.json")
sessions = {}  # session id -> {"csrf", "email", "waiting"}
tokens = json.load(open(TOKENS)) if os.path.exists(TOKENS) else {}  # device token -> e-mail, kept across restarts


def save_tokens():
    os.makedirs(os.path.dirname(TOKENS), exist_ok=True)
    json.dump(tokens, open(TOKENS, "w"))


def data(name):
    with open(os.path.join(HERE, name), encoding="utf-8") as f:
        return json.load(f)


def blank_png(size=24):
    raw = b"".join(b"\0" + b"\0\0\0\0" * size for _ in range(size))
    chunk = lambda kind, body: struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 6, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))


def zipped(files):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w") as z:
        for name, body in files.items():
            info = zipfile.ZipInfo(name)
            info.external_attr = 0o755 << 16
            z.writestr(info, body)
    return buf.getvalue()


def winget_download(name):
    if name.endswith(".msixbundle"):  # the bundle holds the winget stand-in and its data
        return zipped({f: open(os.path.join(HERE, f), "rb").read()
                       for f in ("winget.exe", "winget-installed.json", "winget-available.json")})
    if name.endswith(".zip"):
        return zipped({"%s/Microsoft.VCLibs.140.00.UWPDesktop_14.0_%s.appx" % (a, a): b"placeholder"
                       for a in ("x64", "x86")})
    return b"<License>placeholder</License>"


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, kind="application/json", cookie=None):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        if cookie:
            self.send_header("Set-Cookie", "PHPSESSID=%s; Path=/" % cookie)
        self.end_headers()
        self.wfile.write(body)

    def session(self):
        c = SimpleCookie(self.headers.get("Cookie", ""))
        sid = c["PHPSESSID"].value if "PHPSESSID" in c else None
        return sid, sessions.get(sid)

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def handle_any(self, method):
        url = urlparse(self.path)
        path, action = url.path.lstrip("/"), parse_qs(url.query).get("action", [""])[0]
        n = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(n) or b"{}") if n else {}
        token = self.headers.get("X-CC-Token")
        sid, sess = self.session()
        if path in ("register.html", "priser.html"):
            title = "Opret konto" if path == "register.html" else "Priser"
            return self.send(200, ("<html><body><h1>%s</h1></body></html>" % title).encode(), "text/html; charset=utf-8")
        if path.startswith("img/"):
            return self.send(200, blank_png(), "image/png")
        if path.startswith("winget/"):
            return self.send(200, winget_download(path[7:]), "application/octet-stream")
        if path == "api/auth.php" and action == "me":
            if not sess:
                sid, sess = secrets.token_hex(16), {"email": None, "waiting": None}
                sessions[sid] = sess
            sess["csrf"] = secrets.token_hex(16)
            return self.send(200, {"csrf": sess["csrf"]}, cookie=sid)
        if method == "POST" and not token and (not sess or self.headers.get("X-CSRF-Token") != sess["csrf"]):
            return self.send(403, {"error": "csrf", "message": "Sessionen er udløbet. Prøv igen."})
        accounts = {a["email"].lower(): a for a in data("accounts.json")}
        if path == "api/auth.php" and action == "login":
            a = accounts.get(str(body.get("email", "")).lower())
            if not a or a["password"] != body.get("password"):
                return self.send(401, {"error": "bad_login", "message": "Forkert e-mail eller adgangskode."})
            if a.get("code"):
                sess["waiting"] = a["email"]
                return self.send(200, {"mfa_required": True})
            sess["email"] = a["email"]
            return self.send(200, {"ok": True})
        if path == "api/auth.php" and action == "mfa_login":
            a = accounts.get((sess["waiting"] or "").lower())
            if not a or str(body.get("code", "")).strip() != a["code"]:
                return self.send(401, {"error": "bad_code", "message": "Koden er forkert. Prøv igen."})
            sess["email"], sess["waiting"] = a["email"], None
            return self.send(200, {"ok": True})
        if path == "api/auth.php" and action == "logout":
            sessions.pop(sid, None)
            return self.send(200, {"ok": True})
        if path == "api/installer.php" and action == "pro_token":
            if not sess["email"]:
                return self.send(401, {"error": "login_required", "message": "Log ind først."})
            t = secrets.token_hex(32)
            tokens[t] = sess["email"]
            save_tokens()
            return self.send(200, {"token": t})
        if path == "api/installer.php" and action in ("pro_check", "pro_logout"):
            email = tokens.get(token)
            if not email:
                return self.send(401, {"error": "login_required", "message": "Log ind i appen igen."})
            if action == "pro_logout":
                del tokens[token]
                save_tokens()
                return self.send(200, {"ok": True})
            a = accounts[email.lower()]
            return self.send(200, {"licensed": False, "user": {"name": a["name"], "email": a["email"]}})
        if path == "api/installer.php" and action == "catalog":
            return self.send(200, data("catalog.json"))
        self.send(404, {"error": "not_found", "message": "Findes ikke."})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
