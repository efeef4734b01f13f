#!/usr/bin/env python3
"""Stand-in for the web cabinet's room service, written from what DotaLink's CabinetApi.Call and
MainWindow (Bind, Resume, Sync, Poll, Disconnect) send and read. It is not the website: it has no
pages or accounts. A room has two members, host and guest, each with its own 64-hex token. Instances that share the
rooms file (one in each network namespace) serve the same rooms.

  python3 stubs/cabinet.py serve [--port 8470] [--rooms FILE]
      answers GET /api/rooms/{room} and POST /api/rooms/{room}/device|network|close on 127.0.0.1
  python3 stubs/cabinet.py open [--title T] [--host-nick N] [--guest-nick N] [--hours H] [--rooms FILE]
      opens a room (the website's job) and prints both players' DLP2 codes and dotalink:// links

Point DotaLink at it with DOTALINK_CABINET=http://127.0.0.1:8470/api/.
"""
import argparse, contextlib, fcntl, json, os, re, secrets, tempfile, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ONLINE_SECONDS = 15  # a member counts as clientOnline this long after its last request

parser = argparse.ArgumentParser(description="cabinet stand-in for DotaLink")
parser.add_argument("command", choices=["serve", "open"])
parser.add_argument("--rooms", default="/var/lib/cabinet-standin/rooms.json", help="file that keeps the rooms, may be shared")
parser.add_argument("--port", type=int, default=8470)
parser.add_argument("--title", default="Комната для DotA")
parser.add_argument("--host-nick", default="Хозяин")
parser.add_argument("--guest-nick", default="Гость")
parser.add_argument("--hours", type=float, default=24)
args = parser.parse_args()
os.makedirs(os.path.dirname(os.path.abspath(args.rooms)), exist_ok=True)


@contextlib.contextmanager
def locked():
    """Serializes the changes of every thread and every instance that shares the rooms file."""
    with open(args.rooms + ".lock", "a") as f:
        fcntl.flock(f, fcntl.LOCK_EX)
        yield


def load():
    try:
        with open(args.rooms) as f:
            return json.load(f)
    except FileNotFoundError:
        return {}


def save(rooms):
    fd, temp = tempfile.mkstemp(dir=os.path.dirname(os.path.abspath(args.rooms)))
    with os.fdopen(fd, "w") as f:
        json.dump(rooms, f)
    os.replace(temp, args.rooms)


def now_ms():
    return int(time.time() * 1000)


def view(room, role):
    """The room as the member in role sees it; a member that has not called yet is null."""
    def member(m):
        if not m["seen"]:
            return None
        return {"nick": m["nick"], "node": m["node"], "connected": m["status"] == "ready",
                "clientOnline": now_ms() - m["seen"] < ONLINE_SECONDS * 1000}
    return {"role": role, "title": room["title"], "expiresAt": room["expiresAt"], "closed": room["closed"],
            "networkId": room["networkId"], "subnet": room["subnet"],
            "host": member(room["host"]), "guest": member(room["guest"])}


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def answer(self, code, value):
        body = json.dumps(value, ensure_ascii=False).encode()
        self.send_response(code)
        # Each connection ends after one answer; saying so keeps Mono's HttpClient from reusing it.
        self.send_header("Connection", "close")
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def handle_any(self, method):
        m = re.fullmatch(r"/api/rooms/([a-f0-9]{32})(?:/(device|network|close))?", self.path)
        if not m or (method == "GET") != (m.group(2) is None):
            return self.answer(404, {"error": "not found"})
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length).decode() or "{}")
        except ValueError:
            return self.answer(400, {"error": "body is not JSON"})
        with locked():
            rooms = load()
            room = rooms.get(m.group(1))
            if room is None:
                return self.answer(404, {"error": "no such room"})
            auth = self.headers.get("Authorization") or ""
            role = next((r for r in ("host", "guest") if auth == "Bearer " + room[r]["token"]), None)
            if role is None:
                return self.answer(401, {"error": "wrong token"})
            if room["expiresAt"] <= now_ms():
                return self.answer(410, {"error": "room expired"})
            me = room[role]
            me["seen"] = now_ms()
            action = m.group(2)
            if action and room["closed"]:
                save(rooms)
                return self.answer(410, {"error": "room closed"})
            if action == "device":
                me["node"] = str(body.get("node") or "")
                me["status"] = str(body.get("status") or "")
            elif action == "network":
                if role != "host":
                    return self.answer(403, {"error": "only the host publishes the network"})
                room["networkId"] = str(body.get("networkId") or "")
                room["subnet"] = str(body.get("subnet") or "")
            elif action == "close":
                room["closed"] = True
            save(rooms)
            return self.answer(200, view(room, role))

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")


if args.command == "open":
    room_id = secrets.token_hex(16)
    member = lambda nick: {"token": secrets.token_hex(32), "nick": nick, "node": "", "status": "", "seen": 0}
    room = {"title": args.title, "expiresAt": now_ms() + int(args.hours * 3600000), "closed": False,
            "networkId": "", "subnet": "", "host": member(args.host_nick), "guest": member(args.guest_nick)}
    with locked():
        rooms = load()
        rooms[room_id] = room
        save(rooms)
    for role in ("host", "guest"):
        token = room[role]["token"]
        print(role + "-code DLP2-%s-%s" % (room_id, token))
        print(role + "-link dotalink://connect/%s/%s/" % (room_id, token))
else:
    print("cabinet stand-in on http://127.0.0.1:%d/api/, rooms in %s" % (args.port, args.rooms), flush=True)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
