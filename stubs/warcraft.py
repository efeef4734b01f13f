#!/usr/bin/env python3
"""Stand-in for Warcraft III 1.26a on a LAN, written from DotaLink's WarcraftProtocol and
GameBridge. It is not the game: it speaks only the part of the LAN protocol that the bridge
relays.

  python3 stubs/warcraft.py host [--address 127.0.0.2] [--name "DotA Allstars"]
      answers the LAN search (f7 2f) on UDP 6112 of the address with a game announcement
      (f7 30, "PX3W", version 26, the game name at offset 20, port 6112 in the last two bytes)
      and echoes every line that arrives on TCP 6112 of the address
  python3 stubs/warcraft.py guest [--timeout 30]
      listens on 127.0.0.1:6112 for the announcement that GameBridge relays, prints the game's
      name and port, connects to that port, sends a line and prints the echo

The executable that «Запустить Warcraft III» starts is stubs/war3/war3.exe.
"""
import argparse, socket, struct, threading

GAME_PORT = 6112


def announcement(name):
    body = b"PX3W" + struct.pack("<III", 26, 1, 0x1234) + name.encode() + b"\0\0\0" + struct.pack("<IIIII", 12, 1, 1, 11, 0)
    packet = bytearray(b"\xf7\x30\0\0" + body + struct.pack("<H", GAME_PORT))
    packet[2:4] = struct.pack("<H", len(packet))
    return bytes(packet)


def echo(conn):
    with conn, conn.makefile("rb") as lines:
        for line in lines:
            conn.sendall(line)


def accept(tcp):
    while True:
        threading.Thread(target=echo, args=(tcp.accept()[0],), daemon=True).start()


def host(address, name):
    tcp = socket.create_server((address, GAME_PORT))
    threading.Thread(target=accept, args=(tcp,), daemon=True).start()
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind((address, GAME_PORT))
    print("host: game %r on %s:%d" % (name, address, GAME_PORT), flush=True)
    while True:
        data, sender = udp.recvfrom(4096)
        if data[:2] == b"\xf7\x2f":
            udp.sendto(announcement(name), sender)
            print("host: answered the search from %s:%d" % sender, flush=True)


def guest(timeout):
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind(("127.0.0.1", GAME_PORT))
    udp.settimeout(timeout)
    while True:
        packet, sender = udp.recvfrom(4096)
        if packet[:2] == b"\xf7\x30" and len(packet) >= 40:
            break
    name = packet[20:packet.index(b"\0", 20)].decode()
    port = struct.unpack("<H", packet[-2:])[0]
    print("guest: game %r on port %d" % (name, port), flush=True)
    with socket.create_connection(("127.0.0.1", port), timeout=timeout) as conn, conn.makefile("rb") as lines:
        conn.sendall(b"hello from the guest\n")
        print("guest: echo %r" % lines.readline().decode().strip(), flush=True)


parser = argparse.ArgumentParser(description="Warcraft III 1.26a LAN stand-in for DotaLink")
parser.add_argument("side", choices=["host", "guest"])
parser.add_argument("--address", default="127.0.0.2", help="host side: the address to bind")
parser.add_argument("--name", default="DotA Allstars", help="host side: the game name")
parser.add_argument("--timeout", type=float, default=30, help="guest side: seconds to wait")
args = parser.parse_args()
if args.side == "host":
    host(args.address, args.name)
else:
    guest(args.timeout)
