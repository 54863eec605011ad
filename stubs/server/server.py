#!/usr/bin/env python3
"""Stand-in for the game / download server of the 快乐101 launcher (MivaFen).

The real server cannot be had here, so this one plays its part on this machine with the
Python standard library only. Everything it answers is computed from its own data: an
accounts JSON file and folders of files. It holds no signing key.

Command line (relative paths are taken from the repository root):

    python3 stubs/server/server.py [--host 127.0.0.2] [--list-port 8001] [--game-port 4010]
        [--game-dir build/game] [--patch-dir stubs/patches] [--launcher-dir stubs/launcher]
        [--data-dir stubs/server/data]

The host defaults to 127.0.0.2 because the launcher's relay binds 127.0.0.1 on the same
ports and the launcher refuses 127.0.0.1/localhost as a server.

HTTP routes on the list port (AuthClient, PatchSync, SelfUpdater, GameInstaller):

    GET  /api/auth/config                 auth switches from the accounts file
    POST /api/auth/check                  {username} -> status, role names, invite_required
    POST /api/auth/login                  {username, password} -> session
    POST /api/auth/register               {username, password, invite_code, claim_legacy}
    POST /api/auth/claim                  {username, password}: legacy account -> full account
    GET  /api/auth/me                     Authorization: Bearer <session_token>
    POST /api/auth/change-password        Bearer; {old_password, new_password}
    POST /api/auth/launch-ticket          Bearer -> {account, ticket, expires_at}
    GET  /patch/manifest.json             {version, files:[{path, size, sha256}]} of --patch-dir
    GET  /patch/files/<rel>               a patch file
    GET  /launcher/manifest.json          launcher manifest from --launcher-dir (unsigned)
    GET  /launcher/<file>                 the launcher file it names
    GET  /patch/launcher/...              the same two, at the fallback place
    GET  /client/manifest.json            game manifest built from --game-dir (404 if absent)
    GET  /client/parts/<part>.zip         zip part archives (built into <data-dir>/cdn)
    GET  /client/verify_index.json.gz     gzip JSON rows [path, size, part_id]

File routes answer HEAD and single "Range: bytes=..." requests (206 + Content-Range).
The game port has a TCP and a UDP listener that echo what they receive.

Accounts live in <data-dir>/accounts.json, created from accounts.seed.json beside this file
when missing. Passwords are stored as salted PBKDF2-SHA256. Seed accounts: "demo" (password
"demo-pass-1") with one role, and "veteran", a legacy account without a password that
/api/auth/claim (or register with claim_legacy) turns into a full one.
"""
import argparse
import base64
import gzip
import hashlib
import hmac
import json
import os
import re
import secrets
import shutil
import socket
import socketserver
import sys
import threading
import zipfile
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import unquote, urlsplit

HERE = Path(__file__).resolve().parent
REPO = HERE.parent.parent
PBKDF2_ROUNDS = 200_000
SESSION_DAYS = 30
TICKET_MINUTES = 10
PART_LIMIT = 64 << 20          # uncompressed bytes per zip part
KEY_FILES = ["client/lifeafter.exe", "client/D3DX9_43.dll",
             "client/D3DCompiler_43.dll", "client/ccmini/msvcr100.dll"]  # InspectLocalInstall


def now():
    return datetime.now(timezone.utc)


def stamp(t=None):
    return (t or now()).isoformat(timespec="seconds")


def sha256_file(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for chunk in iter(lambda: f.read(1 << 20), b""):
            h.update(chunk)
    return h.hexdigest()


def walk_files(root):
    """Sorted (posix relative path, Path) of every file under root."""
    return sorted((p.relative_to(root).as_posix(), p) for p in root.rglob("*") if p.is_file())


# ---------------------------------------------------------------- accounts

def hash_password(password, salt=None):
    salt = salt or secrets.token_bytes(16)
    digest = hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), salt, PBKDF2_ROUNDS)
    return "pbkdf2_sha256$%d$%s$%s" % (PBKDF2_ROUNDS, salt.hex(), digest.hex())


def check_password(password, stored):
    try:
        _, rounds, salt, digest = stored.split("$")
        got = hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), bytes.fromhex(salt), int(rounds))
        return hmac.compare_digest(got.hex(), digest)
    except (ValueError, AttributeError):
        return False


class AuthError(Exception):
    def __init__(self, status, code, error):
        super().__init__(error)
        self.status, self.code, self.error = status, code, error


def valid_name(body):
    """The request's username, or AuthError 400: same rules as LauncherConfigStore.ValidateAccountName, plus a length cap."""
    name = str(body.get("username", "")).strip()
    if not name:
        problem = "请填写账号名。"
    elif name.lower() == "local" or name == "0":
        problem = "“local”和“0”是旧版公共测试账号，不能注册。"
    elif len(name) > 32:
        problem = "账号名最长 32 个字符。"
    elif any(c in '<>"\\/' or ord(c) < 32 or ord(c) == 127 for c in name):
        problem = "账号名不能包含特殊符号 < > \" / \\ 或控制字符。"
    else:
        return name
    raise AuthError(400, "invalid_username", problem)


class Accounts:
    """The accounts JSON file: settings, accounts and sessions; every change is saved."""

    def __init__(self, data_dir):
        self.path = data_dir / "accounts.json"
        self.lock = threading.Lock()
        if not self.path.exists():
            data_dir.mkdir(parents=True, exist_ok=True)
            shutil.copyfile(HERE / "accounts.seed.json", self.path)
            print("accounts file created from seed:", self.path, flush=True)
        self.data = json.loads(self.path.read_text(encoding="utf-8"))
        self.data.setdefault("sessions", {})
        if not self.data.get("ticket_secret"):
            self.data["ticket_secret"] = secrets.token_hex(32)
            self.save()

    def save(self):
        tmp = self.path.with_suffix(".tmp")
        tmp.write_text(json.dumps(self.data, ensure_ascii=False, indent=2), encoding="utf-8")
        os.replace(tmp, self.path)

    @property
    def settings(self):
        return self.data.get("settings", {})

    def account(self, name):
        return self.data["accounts"].get(name)

    def session_body(self, name, token, message, claimed=False):
        acc = self.account(name)
        return {"ok": True, "username": name, "session_token": token,
                "claimed_legacy": claimed or bool(acc.get("claimed_at")),
                "created_at": acc.get("created_at", ""), "last_login_at": acc.get("last_login_at", ""),
                "roles": acc.get("roles", []), "message": message}

    def new_session(self, name):
        token = secrets.token_urlsafe(32)
        t = now()
        self.data["sessions"][token] = {"username": name, "created_at": stamp(t),
                                        "expires_at": stamp(t + timedelta(days=SESSION_DAYS))}
        self.data["accounts"][name]["last_login_at"] = stamp(t)
        return token

    def user_for(self, token):
        """The account name of a live session token, or AuthError 401."""
        s = self.data["sessions"].get(token or "")
        if s is None or datetime.fromisoformat(s["expires_at"]) < now():
            raise AuthError(401, "invalid_session", "登录已失效，请重新登录。")
        if self.account(s["username"]) is None:
            raise AuthError(401, "invalid_session", "账号不存在，请重新登录。")
        return s["username"]

    @staticmethod
    def need_password(password):
        if len(password) < 6:
            raise AuthError(400, "weak_password", "密码至少 6 位。")

    def known(self, name):
        acc = self.account(name)
        if acc is None:
            raise AuthError(404, "account_not_found", "账号不存在，请先注册。")
        return acc

    # --- routes (each returns a JSON body; AuthError becomes an error body) ---

    def config(self, body, token):
        s = self.settings
        return {"ok": True, "auth_enabled": bool(s.get("auth_enabled", True)),
                "require_auth": bool(s.get("require_auth", False)),
                "invite_required": bool(s.get("invite_required", False))}

    def check(self, body, token):
        name = valid_name(body)
        acc = self.account(name)
        status = "available" if acc is None else ("legacy" if acc.get("legacy") else "registered")
        roles = [] if acc is None else acc.get("roles", [])
        return {"ok": True, "status": status, "username": name, "role_count": len(roles),
                "role_names": [r.get("name", "") for r in roles],
                "invite_required": bool(self.settings.get("invite_required", False))}

    def login(self, body, token):
        name = str(body.get("username", "")).strip()
        acc = self.known(name)
        if acc.get("legacy"):
            raise AuthError(409, "legacy_unclaimed", "这是老玩家账号，请先点“老玩家认领”设置密码。")
        if not check_password(str(body.get("password", "")), acc.get("password", "")):
            raise AuthError(401, "wrong_password", "账号或密码错误。")
        token = self.new_session(name)
        self.save()
        return self.session_body(name, token, "登录成功：" + name)

    def claim(self, body, token):
        name = str(body.get("username", "")).strip()
        acc = self.known(name)
        if not acc.get("legacy"):
            raise AuthError(409, "already_claimed", "该账号已是正式账号，请直接登录。")
        password = str(body.get("password", ""))
        self.need_password(password)
        acc.update(legacy=False, password=hash_password(password), claimed_at=stamp())
        token = self.new_session(name)
        self.save()
        return self.session_body(name, token, "老玩家账号认领成功：" + name, claimed=True)

    def register(self, body, token):
        name = valid_name(body)
        acc = self.account(name)
        if acc is not None and acc.get("legacy"):
            if body.get("claim_legacy") is True:
                return self.claim(body, token)
            raise AuthError(409, "legacy_account", "该账号名属于老玩家，请勾选认领或使用“老玩家认领”。")
        if acc is not None:
            raise AuthError(409, "username_taken", "该账号名已被注册。")
        password = str(body.get("password", ""))
        self.need_password(password)
        invite = str(body.get("invite_code", "")).strip()
        if self.settings.get("invite_required") and invite not in self.settings.get("invite_codes", []):
            raise AuthError(403, "invalid_invite_code", "邀请码无效。")
        self.data["accounts"][name] = {"legacy": False, "password": hash_password(password),
                                       "created_at": stamp(), "last_login_at": "",
                                       "invite_code": invite, "roles": []}
        token = self.new_session(name)
        self.save()
        return self.session_body(name, token, "注册成功：" + name)

    def me(self, body, token):
        name = self.user_for(token)
        return self.session_body(name, token, "已登录：" + name)

    def change_password(self, body, token):
        name = self.user_for(token)
        acc = self.account(name)
        if not check_password(str(body.get("old_password", "")), acc.get("password", "")):
            raise AuthError(401, "wrong_password", "原密码错误。")
        new = str(body.get("new_password", ""))
        self.need_password(new)
        acc["password"] = hash_password(new)
        sessions = self.data["sessions"]
        for other in [t for t, s in sessions.items() if s["username"] == name and t != token]:
            del sessions[other]
        self.save()
        return self.session_body(name, token, "密码已修改，其他设备需重新登录。")

    def launch_ticket(self, body, token):
        name = self.user_for(token)
        expires = stamp(now() + timedelta(minutes=TICKET_MINUTES))
        payload = base64.urlsafe_b64encode(json.dumps(
            {"account": name, "expires_at": expires, "nonce": secrets.token_hex(8)},
            ensure_ascii=False).encode("utf-8")).decode("ascii").rstrip("=")
        mac = hmac.new(bytes.fromhex(self.data["ticket_secret"]), payload.encode("ascii"), "sha256")
        return {"ok": True, "account": name, "ticket": payload + "." + mac.hexdigest(),
                "expires_at": expires}

    ROUTES = {("GET", "config"): config, ("POST", "check"): check, ("POST", "login"): login,
              ("POST", "register"): register, ("POST", "claim"): claim, ("GET", "me"): me,
              ("POST", "change-password"): change_password,
              ("POST", "launch-ticket"): launch_ticket}

    def handle(self, method, name, body, token):
        route = self.ROUTES.get((method, name))
        if route is None:
            return 404, {"ok": False, "code": "not_found", "error": "未知的认证接口。"}
        with self.lock:
            try:
                return 200, route(self, body, token)
            except AuthError as e:
                return e.status, {"ok": False, "code": e.code, "error": e.error}


# ---------------------------------------------------------------- file sets

class Catalog:
    """URL path -> file on disk, plus generated JSON documents (URL path -> bytes)."""

    def __init__(self):
        self.files, self.docs = {}, {}


def build_patches(cat, patch_dir):
    if not patch_dir.is_dir():
        print("warning: no patch folder", patch_dir, "- /patch/manifest.json answers 404", flush=True)
        return
    version_file = patch_dir / "VERSION"
    version = int(version_file.read_text().strip()) if version_file.exists() else 0
    files = []
    for rel, p in walk_files(patch_dir):
        if rel == "VERSION":
            continue
        files.append({"path": rel, "size": p.stat().st_size, "sha256": sha256_file(p)})
        cat.files["/patch/files/" + rel] = p
    cat.docs["/patch/manifest.json"] = json.dumps({"version": version, "files": files}).encode()
    print("patches: version %d, %d files from %s" % (version, len(files), patch_dir), flush=True)


def build_launcher(cat, launcher_dir):
    info_path = launcher_dir / "launcher.json"
    if not info_path.exists():
        print("warning: no", info_path, "- launcher manifest answers 404", flush=True)
        return
    info = json.loads(info_path.read_text(encoding="utf-8"))
    exe = launcher_dir / info["file"]
    manifest = {"version": info.get("version", ""), "file": info["file"],
                "size": exe.stat().st_size, "sha256": sha256_file(exe),
                "updated_at": stamp(datetime.fromtimestamp(exe.stat().st_mtime, timezone.utc)),
                "notes": info.get("notes", "")}  # no "signature": this stand-in has no key
    body = json.dumps(manifest, ensure_ascii=False).encode("utf-8")
    for base in ("/launcher/", "/patch/launcher/"):
        cat.docs[base + "manifest.json"] = body
        cat.files[base + info["file"]] = exe
    print("launcher: version %s, %s (%d bytes, unsigned)" % (manifest["version"], info["file"], manifest["size"]), flush=True)


SAFE_SEGMENT = re.compile(r'^[^<>:"/\\|?*\x00-\x1f]*[^<>:"/\\|?*\x00-\x1f. ]$')


def build_game(cat, game_dir, cdn_dir):
    """Zip parts of at most PART_LIMIT uncompressed bytes, their manifest and verify index."""
    if not game_dir.is_dir():
        print("warning: no game folder", game_dir, "- /client/manifest.json answers 404", flush=True)
        return
    entries = []
    for rel, p in walk_files(game_dir):
        if not all(SAFE_SEGMENT.match(s) and s != ".." for s in rel.split("/")):
            print("warning: skipping game file with a name the launcher refuses:", rel, flush=True)
            continue
        entries.append((rel, p, p.stat().st_size))
    if not entries:
        print("warning: game folder", game_dir, "is empty - /client/manifest.json answers 404", flush=True)
        return
    groups, size = [[]], 0
    for e in entries:
        if groups[-1] and size + e[2] > PART_LIMIT:
            groups.append([])
            size = 0
        groups[-1].append(e)
        size += e[2]
    listing = hashlib.sha256()
    for rel, p, n in entries:
        listing.update(("%s\0%d\0%s\n" % (rel, n, sha256_file(p))).encode("utf-8"))
    build_id = listing.hexdigest()[:16]
    shutil.rmtree(cdn_dir, ignore_errors=True)
    (cdn_dir / "parts").mkdir(parents=True)
    parts, rows = [], []
    for i, group in enumerate(groups, 1):
        part_id = "part%03d" % i
        archive = cdn_dir / "parts" / (part_id + ".zip")
        with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as z:
            for rel, p, n in group:
                z.writestr(zipfile.ZipInfo(rel, (1980, 1, 1, 0, 0, 0)), p.read_bytes(), zipfile.ZIP_DEFLATED)
                rows.append([rel, n, part_id])
        parts.append({"id": part_id, "file": archive.name, "size": archive.stat().st_size,
                      "uncompressed_size": sum(n for _, _, n in group), "file_count": len(group),
                      "sha256": sha256_file(archive)})
        cat.files["/client/parts/" + archive.name] = archive
    index = cdn_dir / "verify_index.json.gz"
    index.write_bytes(gzip.compress(json.dumps(rows, ensure_ascii=False).encode("utf-8"), mtime=0))
    cat.files["/client/verify_index.json.gz"] = index
    install_bytes = sum(n for _, _, n in entries)
    download_bytes = sum(p["size"] for p in parts)
    manifest = {"schema_version": 1, "game_name": "明日之后（局域网）", "version": "build-" + build_id[:8],
                "build_id": build_id, "updated_at": stamp(),
                "notes": "stand-in build of %d files from %s" % (len(entries), game_dir.name),
                "total_download_bytes": download_bytes, "total_install_bytes": install_bytes,
                "recommended_free_bytes": install_bytes + download_bytes + (256 << 20),
                "parts_base_path": "parts/", "verify_index": "verify_index.json.gz",
                "required_files": [f for f in KEY_FILES if any(rel == f for rel, _, _ in entries)],
                "parts": parts}
    cat.docs["/client/manifest.json"] = json.dumps(manifest, ensure_ascii=False).encode("utf-8")
    print("game: build %s, %d files in %d parts (%d bytes) from %s" % (build_id, len(entries), len(parts), download_bytes, game_dir), flush=True)


# ---------------------------------------------------------------- HTTP

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # answers Expect: 100-continue, keeps connections alive
    accounts = None
    catalog = None

    def log_message(self, fmt, *args):
        sys.stdout.write("%s %s\n" % (self.address_string(), fmt % args))
        sys.stdout.flush()

    def start(self, status, ctype, length, headers):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(length))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()

    def send(self, status, body=b"", ctype="application/json; charset=utf-8", headers=(), head=False):
        self.start(status, ctype, len(body), headers)
        if not head:
            self.wfile.write(body)

    def send_json(self, status, obj):
        self.send(status, json.dumps(obj, ensure_ascii=False).encode("utf-8"))

    def path_only(self):
        return unquote(urlsplit(self.path).path)

    def do_GET(self, head=False):
        path = self.path_only()
        if path.startswith("/api/auth/"):
            return self.auth("GET", path)
        if path in self.catalog.docs:
            return self.send(200, self.catalog.docs[path], head=head)
        if path in self.catalog.files:
            return self.send_file(self.catalog.files[path], head)
        self.send_json(404, {"ok": False, "code": "not_found", "error": "not found: " + path})

    def do_HEAD(self):
        self.do_GET(head=True)

    def do_POST(self):
        path = self.path_only()
        if not path.startswith("/api/auth/"):
            self.read_body()
            return self.send_json(404, {"ok": False, "code": "not_found", "error": "not found: " + path})
        self.auth("POST", path)

    def read_body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length > 0 else b""

    def auth(self, method, path):
        raw = self.read_body()
        try:
            body = json.loads(raw.decode("utf-8")) if raw.strip() else {}
            if not isinstance(body, dict):
                raise ValueError("not an object")
        except ValueError:
            return self.send_json(400, {"ok": False, "code": "bad_request", "error": "请求不是有效的 JSON 对象。"})
        auth = self.headers.get("Authorization", "")
        token = auth[7:].strip() if auth.lower().startswith("bearer ") else ""
        status, reply = self.accounts.handle(method, path[len("/api/auth/"):], body, token)
        self.send_json(status, reply)

    def send_file(self, path, head):
        size = path.stat().st_size
        start, end = 0, size - 1
        spec = self.headers.get("Range")
        status, headers = 200, [("Accept-Ranges", "bytes")]
        if spec:
            m = re.fullmatch(r"\s*bytes=(\d*)-(\d*)\s*", spec)
            if m and m.group(1):
                start = int(m.group(1))
                end = min(int(m.group(2)), size - 1) if m.group(2) else size - 1
            elif m and m.group(2):
                start = max(0, size - int(m.group(2)))
            if not m or not (m.group(1) or m.group(2)) or start > end or start >= size:
                return self.send(416, b"", "application/octet-stream",
                                 headers + [("Content-Range", "bytes */%d" % size)], head)
            status = 206
            headers.append(("Content-Range", "bytes %d-%d/%d" % (start, end, size)))
        length = end - start + 1
        self.start(status, "application/octet-stream", length, headers)
        if head:
            return
        with open(path, "rb") as f:
            f.seek(start)
            while length > 0:
                chunk = f.read(min(length, 1 << 16))
                if not chunk:
                    break
                self.wfile.write(chunk)
                length -= len(chunk)


# ---------------------------------------------------------------- game port echo

class TcpEcho(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            data = self.request.recv(65536)
            if not data:
                return
            self.request.sendall(data)


class TcpEchoServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def udp_echo(sock):
    while True:
        data, sender = sock.recvfrom(65536)
        sock.sendto(data, sender)


# ---------------------------------------------------------------- main

def main():
    ap = argparse.ArgumentParser(description="Stand-in game/download server for the MivaFen launcher.")
    ap.add_argument("--host", default="127.0.0.2")
    ap.add_argument("--list-port", type=int, default=8001)
    ap.add_argument("--game-port", type=int, default=4010)
    ap.add_argument("--game-dir", default="build/game")
    ap.add_argument("--patch-dir", default="stubs/patches")
    ap.add_argument("--launcher-dir", default="stubs/launcher")
    ap.add_argument("--data-dir", default="stubs/server/data")
    args = ap.parse_args()
    where = lambda p: (REPO / p).resolve()   # absolute paths stay as they are
    data_dir = where(args.data_dir)

    catalog = Catalog()
    build_patches(catalog, where(args.patch_dir))
    build_launcher(catalog, where(args.launcher_dir))
    build_game(catalog, where(args.game_dir), data_dir / "cdn")
    Handler.accounts = Accounts(data_dir)
    Handler.catalog = catalog

    http = ThreadingHTTPServer((args.host, args.list_port), Handler)
    http.daemon_threads = True
    tcp = TcpEchoServer((args.host, args.game_port), TcpEcho)
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind((args.host, args.game_port))
    threading.Thread(target=tcp.serve_forever, daemon=True).start()
    threading.Thread(target=udp_echo, args=(udp,), daemon=True).start()
    print("stand-in server ready on %s: http list port %d, game port %d (tcp+udp echo)"
          % (args.host, args.list_port, args.game_port), flush=True)
    try:
        http.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
