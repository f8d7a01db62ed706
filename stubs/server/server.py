#!/usr/bin/env python3
"""Stands in for every HTTPS server the program names, on 127.0.0.1:443 (one certificate, all host names):
- auth.brasalia.example       the sign-in service (Auth): sends a 6-digit code (written to this server's log), checks it,
                              keeps accounts and sessions in accounts.json / sessions.json
- licensing.example           pc-login (Register): a licence server, so it always refuses — reason from the file
                              pc-login-reason (default not_premium); logout accepted and logged
- api.brasalia.example        tool licence issuer (SecurityManager): always refuses, with its reason
- YOUR_PROJECT_ID.supabase.co update manifest version.json and the installer (Updater)
- PROJECT_REF.supabase.co     /rest/v1/user_notifications for the signed-in user (notifications.json) and
                              /rest/v1/app_popups, the newest active announcement (popups.json)
- crash-board.example         /api/error crash ingest (CrashGuard): stores each report under crash/
- console-log-review.example  UART-log upload: stores each POST under uart-logs/
- community-sim.example       simulator tracker: appends each POST to sim-track.jsonl
- firmware.brasalia.example   engine zip and firmware containers in FwLock's format (built here from www/ files)
A host named in the file "offline" acts as unreachable. State lives in the folder given as argv[1] (stubs/run/server
by default); the files it serves are built there from stubs/server/www/ at start.
"""
import hashlib, http.server, json, os, random, ssl, struct, sys, threading, time, urllib.parse, uuid, zipfile, zlib

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "..", "run", "server"))
WWW = os.path.join(HERE, "www")
LOCK = threading.Lock()


def log(msg):
    with LOCK, open(os.path.join(STATE, "server.log"), "a", encoding="utf-8") as f:
        f.write(time.strftime("%Y-%m-%d %H:%M:%S ") + msg + "\n")


def load(name, default):
    try:
        with open(os.path.join(STATE, name), encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def save(name, obj):
    with open(os.path.join(STATE, name), "w", encoding="utf-8") as f:
        json.dump(obj, f, indent=1)


def offline(host):
    """Hosts listed in the file "offline" act as down: the connection closes without an answer."""
    try:
        return host in open(os.path.join(STATE, "offline"), encoding="utf-8").read().lower().split()
    except OSError:
        return False


def store(folder, body, ext):
    d = os.path.join(STATE, folder)
    os.makedirs(d, exist_ok=True)
    name = time.strftime("%Y%m%d-%H%M%S-") + uuid.uuid4().hex[:8] + ext
    with open(os.path.join(d, name), "wb") as f:
        f.write(body)
    return name


# ---- sign-in service ---------------------------------------------------------------------------
PROFILE_KEYS = ("name", "age", "country", "email", "shop_name", "street", "city", "pincode", "skill_level", "legal_accepted_at")


def session_for(user):
    sessions = load("sessions.json", {})
    tok = {"access_token": uuid.uuid4().hex, "refresh_token": uuid.uuid4().hex, "expires_in": 3600}
    sessions[tok["access_token"]] = {"user": user["id"], "kind": "access", "until": time.time() + 3600}
    sessions[tok["refresh_token"]] = {"user": user["id"], "kind": "refresh"}
    save("sessions.json", sessions)
    return dict(tok, user={"id": user["id"], "phone": user["phone"]}, profile=user["profile"])


def user_of(token, kind="access"):
    s = load("sessions.json", {}).get(token or "")
    if not s or s["kind"] != kind or s.get("until", 1e12) < time.time():
        return None
    return next((u for u in load("accounts.json", {}).values() if u["id"] == s["user"]), None)


def auth(path, body):
    accounts, codes = load("accounts.json", {}), load("codes.json", {})
    phone = str(body.get("phone", ""))
    if path == "/v1/otp/send":
        purpose = body.get("purpose")
        if purpose == "login" and phone not in accounts:
            return 404, {"ok": False, "code": "not_registered"}
        if purpose == "signup" and phone in accounts:
            return 409, {"ok": False, "code": "already_registered"}
        req_id, code = uuid.uuid4().hex[:12], "%06d" % random.randrange(1000000)
        codes[req_id] = {"phone": phone, "code": code, "purpose": purpose, "until": time.time() + 600}
        save("codes.json", codes)
        by_email = bool(body.get("email")) and not phone.isdigit()
        log("auth: %s code for %s (req %s): %s" % (purpose, phone, req_id, code))
        return 200, {"ok": True, "req_id": req_id, "by_email": by_email}
    if path == "/v1/otp/verify":
        c = codes.get(str(body.get("req_id", "")))
        if not c or c["phone"] != phone or c["until"] < time.time():
            return 400, {"ok": False, "code": "expired", "error": "That code has expired. Ask for a new one."}
        if c["code"] != str(body.get("code", "")):
            return 400, {"ok": False, "code": "bad_code", "error": "That code isn't right. Check the SMS and try again."}
        del codes[str(body["req_id"])]
        save("codes.json", codes)
        if c["purpose"] == "signup":
            if phone in accounts:
                return 409, {"ok": False, "code": "already_registered"}
            p = body.get("profile") or {}
            accounts[phone] = {"id": str(uuid.uuid4()), "phone": phone, "profile": {k: p.get(k, "") for k in PROFILE_KEYS}}
            save("accounts.json", accounts)
            log("auth: account created for %s" % phone)
        elif phone not in accounts:
            return 404, {"ok": False, "code": "not_registered"}
        log("auth: %s signed in" % phone)
        return 200, dict(session_for(accounts[phone]), ok=True)
    if path == "/v1/token/refresh":
        u = user_of(body.get("refresh_token"), "refresh")
        if not u:
            return 401, {"ok": False, "code": "session_expired"}
        return 200, dict(session_for(u), ok=True)
    return 404, {"ok": False, "error": "no such endpoint"}


# ---- licence servers ---------------------------------------------------------------------------
def licensing(path, body):
    if path == "/functions/v1/pc-login":
        try:
            reason = open(os.path.join(STATE, "pc-login-reason"), encoding="utf-8").read().strip() or "not_premium"
        except OSError:
            reason = "not_premium"
        log("licensing: pc-login %s on %s refused: %s" % (body.get("phone"), body.get("device_id"), reason))
        return 200, {"allowed": False, "active": False, "reason": reason}
    if path == "/functions/v1/pc-login/logout":
        log("licensing: logout %s on %s" % (body.get("phone"), body.get("device_id")))
        return 200, {"ok": True}
    return 404, {"error": "no such function"}


def issuer(path, body):
    if path != "/license/v1/license/issue":
        return 404, {"reason": "no such endpoint"}
    dev = str(body.get("device_id", ""))
    active = load("activated-tools.json", [])
    log("issuer: licence for tool %s refused" % dev)
    # No signing key lives here, so even a listed tool gets no token.
    reason = ("tool %s is not activated — send its serial number to JALDATEC" % dev) if dev not in active \
        else "the licence issuer cannot sign licences here"
    return 200, {"reason": reason}


# ---- static files and built downloads ----------------------------------------------------------
def build_downloads():
    """Installer + update manifest and the firmware container/engine zip, from the files under www/."""
    out = os.path.join(STATE, "www")
    up = os.path.join(out, "your_project_id.supabase.co", "storage/v1/object/public/brasalia-downloads")
    os.makedirs(up, exist_ok=True)
    src = os.path.join(WWW, "setup.txt")
    setup = open(src, "rb").read()
    with open(os.path.join(up, "BRASALIA Repair Hub v2.2 Setup.exe"), "wb") as f:
        f.write(setup)
    save(os.path.join(up, "version.json"), {
        "version": "2.2", "build": "20261201", "notes": "",
        "setup_url": "https://YOUR_PROJECT_ID.supabase.co/storage/v1/object/public/brasalia-downloads/BRASALIA%20Repair%20Hub%20v2.2%20Setup.exe",
        "setup_sha256": hashlib.sha256(setup).hexdigest(), "sig": ""})

    fw = os.path.join(out, "firmware.brasalia.example")
    os.makedirs(os.path.join(fw, "firmware"), exist_ok=True)
    os.makedirs(os.path.join(fw, "engine"), exist_ok=True)
    body = open(os.path.join(WWW, "firmware-body.txt"), "rb").read()
    key = bytes([0x40, 0x74, 0x68, 0x6F, 0x2F, 0x7F, 0x3B, 0xC3, 0xA7, 0xD3, 0xAA, 0xE8, 0xC7, 0xB3, 0xE1, 0x0F])
    crc = lambda b, seed=0: zlib.crc32(b, seed) & 0xFFFFFFFF
    ver = (2 << 16) | 2
    hdr = b"EDIOSMLK" + struct.pack("<HHIIII", 1, 0, len(body), crc(body), crc(body, crc(key)), ver)
    hdr += b"stand-in".ljust(16, b"\0")
    hdr = hdr.ljust(60, b"\0")
    name = "SMARTCLONE_V2_2.BIN"
    blob = hdr + struct.pack("<I", crc(hdr)) + body
    os.makedirs(os.path.join(fw, "smartclone"), exist_ok=True)
    for path in (os.path.join(fw, "firmware", name), os.path.join(fw, "smartclone", "firmware.bin")):
        with open(path, "wb") as f:
            f.write(blob)
    save(os.path.join(fw, "firmware", "manifest.json"), {"name": name, "version": "v2.2", "size": len(blob),
         "sha256": hashlib.sha256(blob).hexdigest(), "url": "https://firmware.brasalia.example/firmware/" + name})
    with zipfile.ZipFile(os.path.join(fw, "engine", "stm32-engine.zip"), "w") as z:
        z.writestr("bin/README.txt", "Stand-in engine package: it holds no STM32_Programmer_CLI.exe.\n")


def static_file(host, path):
    rel = urllib.parse.unquote(path).lstrip("/") or "index.html"
    root = os.path.join(STATE, "www", host)
    p = os.path.normpath(os.path.join(root, rel))
    return p if p.startswith(root + os.sep) and os.path.isfile(p) else None


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        log("%s %s" % (self.headers.get("Host", "?"), fmt % args))

    def send(self, code, data, ctype="application/json"):
        if not isinstance(data, bytes):
            data = json.dumps(data).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_POST(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        path = urllib.parse.urlsplit(self.path).path
        raw = self.body()
        if offline(host):
            self.close_connection = True
            return
        try:
            js = json.loads(raw or b"{}")
        except ValueError:
            js = {}
        if host == "auth.brasalia.example":
            return self.send(*auth(path, js))
        if host == "licensing.example":
            return self.send(*licensing(path, js))
        if host == "api.brasalia.example":
            return self.send(*issuer(path, js))
        if host == "crash-board.example" and path == "/api/error":
            return self.send(200, {"ok": True, "stored": store("crash", raw, ".json")})
        if host == "console-log-review.example":
            return self.send(200, {"ok": True, "id": store("uart-logs", raw, ".json")})
        if host == "community-sim.example":
            with LOCK, open(os.path.join(STATE, "sim-track.jsonl"), "ab") as f:
                f.write(raw.replace(b"\n", b" ") + b"\n")
            return self.send(200, {"ok": True})
        self.send(404, {"error": "not found"})

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urllib.parse.urlsplit(self.path)
        if offline(host):
            self.close_connection = True
            return
        if host == "project_ref.supabase.co" and url.path == "/rest/v1/user_notifications":
            u = user_of((self.headers.get("Authorization") or "")[7:])
            if not u:
                return self.send(401, {"message": "JWT expired"})
            q = urllib.parse.parse_qs(url.query)
            rows = [n for n in load("notifications.json", []) if n.get("user_id") == u["id"]]
            if q.get("read_at") == ["is.null"]:
                rows = [n for n in rows if not n.get("read_at")]
            rows = rows[:int(q.get("limit", ["1000"])[0])]
            return self.send(200, rows)
        if host == "project_ref.supabase.co" and url.path == "/rest/v1/app_popups":
            return self.send(200, [p for p in load("popups.json", []) if p.get("active", True)][:1])
        p = static_file(host, url.path)
        if not p:
            return self.send(404, {"error": "not found"})
        data = open(p, "rb").read()
        ctype = "text/html" if p.endswith(".html") else "application/json" if p.endswith(".json") else "application/octet-stream"
        self.send(200, data, ctype)

    do_HEAD = do_GET


def main():
    os.makedirs(STATE, exist_ok=True)
    build_downloads()
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(STATE, "server.crt"), os.path.join(STATE, "server.key"))

    class Server(http.server.ThreadingHTTPServer):
        def finish_request(self, request, client_address):   # the TLS handshake runs on the connection's own thread
            Handler(ctx.wrap_socket(request, server_side=True), client_address, self)

        def handle_error(self, request, client_address):
            log("connection from %s failed: %r" % (client_address[0], sys.exc_info()[1]))

    srv = Server(("127.0.0.1", 443), Handler)
    log("listening on https://127.0.0.1:443 (state %s)" % STATE)
    srv.serve_forever()


if __name__ == "__main__":
    main()
