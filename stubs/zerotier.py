#!/usr/bin/env python3
"""Stand-in for the ZeroTier One service, written from DotaLink's callers (LocalApi, and
MainWindow's Ready, ConfigureLocal, Sync and Disconnect). It is not ZeroTier: it carries no
traffic of its own. It answers the local HTTP API on 127.0.0.1:9993 with the token file's
X-ZT1-Auth, keeps a node address, runs a controller whose networks live in a folder that several
instances may share (two computers in two network namespaces then see one controller), and tracks
the networks this node has joined. With --interface, an address that the controller assigns to
this node is put on that interface while the network is joined, so game traffic can flow.

  python3 stubs/zerotier.py [--home DIR] [--controller DIR] [--interface IFACE]
"""
import argparse, json, os, re, secrets, subprocess, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

parser = argparse.ArgumentParser(description="ZeroTier One stand-in for DotaLink")
parser.add_argument("--token", default="/usr/share/ZeroTier/One/authtoken.secret",
                    help="token file, written when missing (Mono's CommonApplicationData is /usr/share)")
parser.add_argument("--home", default="/var/lib/zerotier-standin", help="this node's own state")
parser.add_argument("--controller", help="controller folder, may be shared (default HOME/controller)")
parser.add_argument("--interface", help="interface that gets the assigned addresses")
parser.add_argument("--bind", default="127.0.0.1")
parser.add_argument("--port", type=int, default=9993)
args = parser.parse_args()
controller = args.controller or os.path.join(args.home, "controller")
os.makedirs(controller, exist_ok=True)
lock = threading.Lock()


def load(path, default):
    try:
        with open(path) as f:
            return json.load(f)
    except FileNotFoundError:
        return default


def save(path, value):
    fd, temp = tempfile.mkstemp(dir=os.path.dirname(path))
    with os.fdopen(fd, "w") as f:
        json.dump(value, f)
    os.replace(temp, path)


if not os.path.exists(args.token):
    os.makedirs(os.path.dirname(args.token), exist_ok=True)
    with open(args.token, "w") as f:
        f.write(secrets.token_hex(12))
with open(args.token) as f:
    token = f.read().strip()
identity = load(os.path.join(args.home, "identity.json"), None) if os.path.isdir(args.home) else None
if identity is None:
    os.makedirs(args.home, exist_ok=True)
    identity = {"address": secrets.token_hex(5), "joined": {}}
    save(os.path.join(args.home, "identity.json"), identity)
node = identity["address"]


def network_path(nwid):
    return os.path.join(controller, nwid + ".json")


def put_address(nwid, address):
    """Puts this node's assigned address on the interface, or takes it off when address is None."""
    old = identity["joined"].get(nwid)
    if args.interface and old != address:
        if old:
            subprocess.run(["ip", "addr", "del", old, "dev", args.interface], check=False)
        if address:
            subprocess.run(["ip", "addr", "add", address, "dev", args.interface], check=False)
    identity["joined"][nwid] = address
    save(os.path.join(args.home, "identity.json"), identity)


def joined_status(nwid):
    network = load(network_path(nwid), None)
    if network is None:
        return {"id": nwid, "status": "NOT_FOUND", "assignedAddresses": []}
    member = network["members"].get(node, {})
    if not member.get("authorized"):
        return {"id": nwid, "status": "ACCESS_DENIED", "assignedAddresses": []}
    return {"id": nwid, "status": "OK", "assignedAddresses": [ip + "/24" for ip in member.get("ipAssignments", [])]}


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def answer(self, code, value):
        body = json.dumps(value).encode()
        self.send_response(code)
        # Each connection ends after one answer; saying so keeps Mono's HttpClient from reusing it.
        self.send_header("Connection", "close")
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def handle_any(self, method):
        if self.headers.get("X-ZT1-Auth") != token:
            return self.answer(401, {"error": "unauthorized"})
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"{}") if length else {}
        path = self.path.rstrip("/")
        with lock:
            if method == "GET" and path == "/status":
                return self.answer(200, {"address": node, "online": True, "version": "stand-in"})
            m = re.fullmatch(r"/controller/network/([0-9a-f]{10})______", path)
            if m and method == "POST":
                if m.group(1) != node:
                    return self.answer(400, {"error": "not this controller's node"})
                nwid = node + secrets.token_hex(3)
                network = {"config": dict(body, id=nwid), "members": {}}
                save(network_path(nwid), network)
                return self.answer(200, network["config"])
            m = re.fullmatch(r"/controller/network/([0-9a-f]{16})(?:/member/([0-9a-f]{10}))?", path)
            if m:
                nwid, member = m.groups()
                network = load(network_path(nwid), None)
                if method == "DELETE" and not member:
                    if network is None:
                        return self.answer(404, {})
                    os.remove(network_path(nwid))
                    return self.answer(200, network["config"])
                if method == "POST" and not member:
                    network = network or {"members": {}}
                    network["config"] = dict(network.get("config", {}), **body, id=nwid)
                    save(network_path(nwid), network)
                    return self.answer(200, network["config"])
                if method == "POST" and network is not None:
                    record = network["members"].setdefault(member, {"id": member})
                    record.update({k: body[k] for k in ("authorized", "ipAssignments") if k in body})
                    save(network_path(nwid), network)
                    return self.answer(200, record)
                return self.answer(404, {})
            m = re.fullmatch(r"/network/([0-9a-f]{16})", path)
            if m:
                nwid = m.group(1)
                if method == "POST":
                    identity["joined"].setdefault(nwid, None)
                elif nwid not in identity["joined"]:
                    return self.answer(404, {})
                elif method == "DELETE":
                    put_address(nwid, None)
                    del identity["joined"][nwid]
                    save(os.path.join(args.home, "identity.json"), identity)
                    return self.answer(200, {})
                status = joined_status(nwid)
                put_address(nwid, (status["assignedAddresses"] or [None])[0])
                return self.answer(200, status)
            return self.answer(404, {})

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def do_DELETE(self):
        self.handle_any("DELETE")


print("ZeroTier stand-in: node", node, "on", args.bind, args.port, flush=True)
ThreadingHTTPServer((args.bind, args.port), Handler).serve_forever()
