#!/usr/bin/env python3
"""Stand-in for the central server (not the real one): a small Python 3 stdlib HTTP server that answers the calls
SyncService and UpdateService make. State lives in memory; backups are written under --data.

Start:  python3 stubs/central/central.py --code CODE [--host localhost] [--port 8787] [--releases DIR] [--data DIR] [--test-billing]
It prints "listening on PORT" once ready (--port 0 picks a free port).

Paths and bodies (JSON, camelCase). Every /api/ path but activate needs "Authorization: Bearer <token>", else 401.
  POST /api/activate        {code, contactName, phone, tenantId, establishments:[{id,name}]} -> {siteId, token}; 403 on a wrong code
  POST /api/events          {events:[{eventId, establishmentId, eventType, aggregateType, aggregateId, aggregateVersion,
                            payload, createdAt}]} -> {accepted:[eventId], rejected:[{eventId, error}]}
                            (rejected: no eventType, or a payload that is not an object; a known eventId is accepted again)
  GET  /api/pull            -> {license, commands:[{id, seq, establishmentId, kind, payload, createdBy}]} (queued, no result
                            yet); license ({payload, signature} for a real server) is always null here
  POST /api/commands/results {results:[{id, ok, message}]} -> {taken:[id]}
  POST /api/catalogue       {establishmentId, fingerprint, data} -> {stored:true}
  PUT  /api/backups/{name}  raw bytes -> {stored:name, size}
  GET  /api/releases        -> [{id, component, version, fileName, size, sha256, signature, notes, publishedAt}]
                            read from DIR/releases.json ([{component, version, fileName, notes?, sha256?}]); size and a
                            missing sha256 are computed from DIR/fileName
  GET  /api/releases/{id}/file -> the file's bytes
  GET  /api/billing         -> {siteId, paid, plan}: always unpaid, unless a test's own call to /admin/billing set it
  POST /api/promo           {code} -> {code, valid:false, message}: recorded, never a payment
  POST /api/payments        {amount, method, reference} -> 202 {id, status:"pending"}: recorded, never a payment
It never issues a licence. Operator side, for the tests:
  POST /admin/commands      {siteId, establishmentId, kind, payload, createdBy?, id?, seq?} -> {id, seq} (a known id is queued again)
  POST /admin/billing       {siteId, paid}: only with --test-billing, which the tests pass; without it 404, billing stays unpaid
  GET  /admin/state         -> sites, events, commands, results, snapshots, backups, promos, payments
"""
import argparse, hashlib, json, os, re, secrets, tempfile, threading, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lock = threading.Lock()
state = {"sites": {}, "events": {}, "commands": [], "results": {}, "snapshots": {}, "backups": [], "promos": [], "payments": []}


def now():
    return datetime.now(timezone.utc).isoformat()


def releases():
    if not args.releases or not os.path.isfile(os.path.join(args.releases, "releases.json")):
        return []
    with open(os.path.join(args.releases, "releases.json")) as f:
        items = json.load(f)
    out = []
    for r in items:
        path = os.path.join(args.releases, os.path.basename(r["fileName"]))
        if not os.path.isfile(path):
            continue
        data = open(path, "rb").read()
        out.append({"id": str(uuid.uuid5(uuid.NAMESPACE_URL, r["component"] + "/" + r["version"])),
                    "component": r["component"], "version": r["version"], "fileName": os.path.basename(path),
                    "size": len(data), "sha256": r.get("sha256") or hashlib.sha256(data).hexdigest(),
                    "signature": None, "notes": r.get("notes"),
                    "publishedAt": datetime.fromtimestamp(os.path.getmtime(path), timezone.utc).isoformat()})
    return out


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def reply(self, code, body=None, raw=None):
        data = raw if raw is not None else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/octet-stream" if raw is not None else "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while (n := int(self.rfile.readline().split(b";")[0], 16)) > 0:
            data += self.rfile.read(n)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def json(self):
        b = self.body()
        return json.loads(b) if b else {}

    def site(self):
        token = (self.headers.get("Authorization") or "").removeprefix("Bearer ")
        return next((s for s in state["sites"].values() if s["token"] == token), None)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def route(self, method):
        p = self.path.split("?")[0]
        with lock:
            if p.startswith("/admin/"):
                return self.admin(method, p)
            if (method, p) == ("POST", "/api/activate"):
                b = self.json()
                if b.get("code") != args.code:
                    return self.reply(403, {"error": "Code d'activation inconnu."})
                sid = str(uuid.uuid4())
                state["sites"][sid] = {"siteId": sid, "token": secrets.token_hex(24), "tenantId": b.get("tenantId"),
                                       "contactName": b.get("contactName"), "phone": b.get("phone"),
                                       "establishments": b.get("establishments") or [], "paid": False, "at": now()}
                return self.reply(200, {"siteId": sid, "token": state["sites"][sid]["token"]})
            site = self.site()
            if site is None:
                return self.reply(401, {"error": "Site inconnu ou révoqué."})
            sid = site["siteId"]
            if (method, p) == ("POST", "/api/events"):
                accepted, rejected = [], []
                for e in self.json().get("events", []):
                    if not e.get("eventType") or not isinstance(e.get("payload"), dict):
                        rejected.append({"eventId": e.get("eventId"), "error": "Événement incomplet."})
                    else:
                        state["events"][e["eventId"]] = dict(e, siteId=sid, receivedAt=now())
                        accepted.append(e["eventId"])
                return self.reply(200, {"accepted": accepted, "rejected": rejected})
            if (method, p) == ("GET", "/api/pull"):
                cmds = [c for c in state["commands"] if c["siteId"] == sid and c["id"] not in state["results"]]
                return self.reply(200, {"license": None, "commands": [{k: c[k] for k in ("id", "seq", "establishmentId", "kind", "payload", "createdBy")} for c in cmds]})
            if (method, p) == ("POST", "/api/commands/results"):
                mine = {c["id"] for c in state["commands"] if c["siteId"] == sid}
                taken = []
                for r in self.json().get("results", []):
                    if r.get("id") in mine:
                        state["results"][r["id"]] = dict(r, at=now())
                        taken.append(r["id"])
                return self.reply(200, {"taken": taken})
            if (method, p) == ("POST", "/api/catalogue"):
                b = self.json()
                state["snapshots"][b.get("establishmentId")] = dict(b, siteId=sid, at=now())
                return self.reply(200, {"stored": True})
            m = re.fullmatch(r"/api/backups/([\w.\-]+)", p)
            if method == "PUT" and m:
                data = self.body()
                os.makedirs(os.path.join(args.data, sid), exist_ok=True)
                with open(os.path.join(args.data, sid, m.group(1)), "wb") as f:
                    f.write(data)
                state["backups"].append({"siteId": sid, "name": m.group(1), "size": len(data), "at": now()})
                return self.reply(200, {"stored": m.group(1), "size": len(data)})
            if (method, p) == ("GET", "/api/releases"):
                return self.reply(200, releases())
            m = re.fullmatch(r"/api/releases/([\w\-]+)/file", p)
            if method == "GET" and m:
                r = next((r for r in releases() if r["id"] == m.group(1)), None)
                if r is None:
                    return self.reply(404, {"error": "Version inconnue."})
                return self.reply(200, raw=open(os.path.join(args.releases, r["fileName"]), "rb").read())
            if (method, p) == ("GET", "/api/billing"):
                return self.reply(200, {"siteId": sid, "paid": site["paid"], "plan": None})
            if (method, p) == ("POST", "/api/promo"):
                b = self.json()
                state["promos"].append(dict(b, siteId=sid, at=now()))
                return self.reply(200, {"code": b.get("code"), "valid": False, "message": "Code enregistré, à vérifier par le service commercial."})
            if (method, p) == ("POST", "/api/payments"):
                pid = str(uuid.uuid4())
                state["payments"].append(dict(self.json(), id=pid, siteId=sid, status="pending", at=now()))
                return self.reply(202, {"id": pid, "status": "pending"})
            return self.reply(404, {"error": "Chemin inconnu."})

    def admin(self, method, p):
        if (method, p) == ("GET", "/admin/state"):
            return self.reply(200, state)
        b = self.json()
        if b.get("siteId") not in state["sites"]:
            return self.reply(404, {"error": "Site inconnu."})
        if (method, p) == ("POST", "/admin/billing") and args.test_billing:
            state["sites"][b["siteId"]]["paid"] = bool(b.get("paid"))
            return self.reply(200, {"paid": state["sites"][b["siteId"]]["paid"]})
        if (method, p) == ("POST", "/admin/commands"):
            cid = b.get("id") or str(uuid.uuid4())
            seq = b.get("seq") or 1 + max((c["seq"] for c in state["commands"]), default=0)
            state["commands"] = [c for c in state["commands"] if c["id"] != cid]
            state["results"].pop(cid, None)
            state["commands"].append({"id": cid, "seq": seq, "siteId": b["siteId"], "establishmentId": b.get("establishmentId"),
                                      "kind": b.get("kind"), "payload": b.get("payload"), "createdBy": b.get("createdBy") or "central"})
            return self.reply(200, {"id": cid, "seq": seq})
        return self.reply(404, {"error": "Chemin inconnu."})


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--code", required=True)
    ap.add_argument("--host", default="localhost")
    ap.add_argument("--port", type=int, default=8787)
    ap.add_argument("--releases")
    ap.add_argument("--data", default=os.path.join(tempfile.gettempdir(), "central-stand-in"))
    ap.add_argument("--test-billing", action="store_true")
    args = ap.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    print("listening on", server.server_address[1], flush=True)
    server.serve_forever()
