#!/usr/bin/env python3
# Stand-in for the project's membership API server (the URL member.cs posts to) and for the
# update file host (the manifest and package UpdateSupport downloads). Python 3 standard library.
#
#   python3 stubs/server.py --port N --files DIR [--data FILE] [--release VER --package EXE]
#
# API:    POST http://127.0.0.1:N/api/traydock/{register,bind,detail,gift/claim,recovery/issue,recovery/apply}
# Files:  GET  http://127.0.0.1:N/update/<name>  ->  DIR/<name>
# --release/--package copy EXE to DIR/TrayDock.exe and write DIR/latest.json (version, sha256, size).
# --data keeps the accounts in a JSON file (read at start, written after each change).
# The trial stays in force: accounts get no days, every invite bind and gift claim is refused.
import argparse, hashlib, json, os, secrets, shutil, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

API = "/api/traydock"
RECOVERY_DAYS = 7
GIFTS = [("G10", "鼠标垫", 10), ("G30", "保温杯", 30), ("G100", "机械键盘", 100)]
ALNUM = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"

lock = threading.Lock()
db = {"accounts": [], "recovery": {}}
data_file = None


class Refuse(Exception):
    def __init__(self, status, error, msg):
        super().__init__(msg)
        self.status, self.error, self.msg = status, error, msg


def save():
    if data_file:
        with open(data_file, "w", encoding="utf-8") as f:
            json.dump(db, f, ensure_ascii=False, indent=1)


def by(key, value):
    return next((a for a in db["accounts"] if value and a.get(key) == value), None)


def new_unique(key, make):
    while True:
        v = make()
        if by(key, v) is None:
            return v


def public(a):
    # the fields member.cs Apply() reads
    return {"uid": a["uid"], "mid": a["mid"], "code": a["code"], "exp": a["exp"],
            "invited": len(invitees(a)), "inviter": a.get("inviter"), "bonus_days": 0,
            "year_cap": 180, "server_now": int(time.time()), "token": a["token"]}


def invitees(a):
    return [b for b in db["accounts"] if b.get("inviter") == a["code"]]


def need_mc(body):
    mc = str(body.get("mc") or "").strip().upper()
    if not mc:
        raise Refuse(400, "BAD_REQUEST", "缺少机器码")
    return mc


def auth(body):
    a = by("mc", need_mc(body))
    if a is None:
        raise Refuse(404, "NO_USER", "账号不存在")
    if body.get("token") != a["token"]:
        raise Refuse(401, "BAD_TOKEN", "登录已失效，请重新连接")
    return a


def register(body):
    mc = need_mc(body)
    a = by("mc", mc)
    if a is None:
        now = int(time.time())
        a = {"uid": max([x["uid"] for x in db["accounts"]] + [0]) + 1,
             "mid": new_unique("mid", lambda: str(secrets.randbelow(90000000) + 10000000)),
             "code": new_unique("code", lambda: "".join(secrets.choice(ALNUM) for _ in range(6))),
             "mc": mc, "token": secrets.token_hex(16), "created": now,
             "exp": now,            # 没有试用天数：到期就是注册那一刻
             "inviter": None, "claims": []}
        db["accounts"].append(a)
    return public(a)


def bind(body):
    a = auth(body)
    code = str(body.get("code") or "").strip().upper()
    if a.get("inviter"):
        raise Refuse(409, "ALREADY_BOUND", "已经绑过邀请码（" + a["inviter"] + "），不能再绑")
    if code == a["code"]:
        raise Refuse(409, "OWN_CODE", "不能绑定自己的邀请码")
    if by("code", code) is None:
        raise Refuse(404, "NO_CODE", "没有这个邀请码：" + code)
    raise Refuse(403, "CLOSED", "邀请赠送天数已停止，这次绑定没有生效")


def detail(body):
    a = auth(body)
    inv = invitees(a)
    return {"invite_count": len(inv), "missed": 0,
            "invites": [{"at": b["created"], "mid": b["mid"], "code": b["code"]} for b in inv],
            "rewards": [],
            "gifts": [{"tier": t, "name": n, "need": need, "qualified": len(inv) >= need,
                       "claimed": t in a["claims"]} for t, n, need in GIFTS]}


def claim(body):
    a = auth(body)
    tier = next((g for g in GIFTS if g[0] == body.get("tier")), None)
    if tier is None:
        raise Refuse(404, "NO_TIER", "没有这个档位")
    short = tier[2] - len(invitees(a))
    if short > 0:
        raise Refuse(403, "NOT_QUALIFIED", "还差 " + str(short) + " 位有效邀请才能申请")
    raise Refuse(403, "CLOSED", "实物申请暂不受理")


def rec_issue(body):
    a = auth(body)
    code = a["mid"] + "-" + "".join(secrets.choice(ALNUM) for _ in range(4)) + "-" + \
        "".join(secrets.choice(ALNUM) for _ in range(4))
    exp = int(time.time()) + RECOVERY_DAYS * 86400
    db["recovery"][code] = {"mid": a["mid"], "exp": exp, "used": False}
    return {"code": code, "exp": exp}


def rec_apply(body):
    mc = need_mc(body)
    code = str(body.get("code") or "").strip().upper()
    r = db["recovery"].get(code)
    if r is None:
        raise Refuse(404, "BAD_CODE", "恢复码不对")
    if r["used"]:
        raise Refuse(410, "USED", "恢复码已经用过了")
    if r["exp"] < time.time():
        raise Refuse(410, "EXPIRED", "恢复码已过期（7 天内有效）")
    a = by("mid", r["mid"])
    if a is None:
        raise Refuse(404, "NO_USER", "账号不存在")
    if a["mc"] == mc:
        raise Refuse(409, "SAME_MACHINE", "这就是原来的电脑，不用恢复")
    old = by("mc", mc)
    if old is not None:
        old["mc"] = None     # 新电脑原来的账号让位
    a["mc"], a["token"], r["used"] = mc, secrets.token_hex(16), True
    return {"ok": True, "mid": a["mid"]}


ROUTES = {"/register": register, "/bind": bind, "/detail": detail, "/gift/claim": claim,
          "/recovery/issue": rec_issue, "/recovery/apply": rec_apply}


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def reply(self, status, obj, ctype="application/json; charset=utf-8"):
        data = obj if isinstance(obj, bytes) else json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        fn = ROUTES.get(self.path[len(API):]) if self.path.startswith(API) else None
        if fn is None:
            return self.reply(404, {"error": "NOT_FOUND", "msg": "没有这个接口"})
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            with lock:
                result = fn(body)
                save()
            self.reply(200, result)
        except Refuse as e:
            self.reply(e.status, {"error": e.error, "msg": e.msg})
        except ValueError:
            self.reply(400, {"error": "BAD_REQUEST", "msg": "请求不是 JSON"})

    def do_GET(self):
        name = self.path.split("?")[0]
        rest = name[len("/update/"):] if name.startswith("/update/") else ""
        path = os.path.join(files, rest)
        if not rest or "/" in rest or rest.startswith(".") or not os.path.isfile(path):
            return self.reply(404, {"error": "NOT_FOUND", "msg": "没有这个文件"})
        with open(path, "rb") as f:
            self.reply(200, f.read(), "application/json" if path.endswith(".json") else "application/octet-stream")


def release(version, exe):
    dst = os.path.join(files, "TrayDock.exe")
    shutil.copyfile(exe, dst)
    with open(dst, "rb") as f:
        blob = f.read()
    manifest = {"version": version, "url": "TrayDock.exe", "size": len(blob),
                "sha256": hashlib.sha256(blob).hexdigest(), "notes": "TrayDock " + version}
    with open(os.path.join(files, "latest.json"), "w", encoding="utf-8") as f:
        json.dump(manifest, f, ensure_ascii=False)


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--files", required=True)
    ap.add_argument("--data")
    ap.add_argument("--release")
    ap.add_argument("--package")
    args = ap.parse_args()
    files, data_file = os.path.abspath(args.files), args.data
    os.makedirs(files, exist_ok=True)
    if data_file and os.path.exists(data_file):
        with open(data_file, encoding="utf-8") as f:
            db = json.load(f)
    if args.release and args.package:
        release(args.release, args.package)
    srv = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening http://127.0.0.1:%d%s  files %s" % (args.port, API, files), flush=True)
    srv.serve_forever()
