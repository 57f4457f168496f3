#!/usr/bin/env python3
"""Stand-in for the vendor's servers (Python 3 standard library only):
the relay (TCP, default 127.0.0.1:47820) that registers devices by ID and pipes guests to them, and the
vendor HTTP server (default 127.0.0.1:47880) with the version/update download, the licence server
(always refuses) and the cloud link (accepts only the --code given here)."""
import argparse, hashlib, json, os, secrets, socket, socketserver, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

a = argparse.ArgumentParser()
a.add_argument("--host", default="127.0.0.1")
a.add_argument("--relay", type=int, default=47820)
a.add_argument("--http", type=int, default=47880)
for o in ("--version", "--datei", "--code"):  # update version and file, the one cloud link code
    a.add_argument(o)
args = a.parse_args()

geraete, wartend, sperre = {}, {}, threading.Lock()  # ID -> (secret, socket); KENNUNG -> guest socket


def zeile(s):
    b = b""
    while not b.endswith(b"\n"):
        b += s.recv(1) or b"\n"
    return b.decode().strip()


def pumpen(von, nach):
    try:
        while d := von.recv(65536):
            nach.sendall(d)
    except OSError:
        pass
    for s in (von, nach):
        try:
            s.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass


class Vermittlung(socketserver.BaseRequestHandler):
    def handle(self):
        s = self.request
        befehl, _, rest = zeile(s).partition(" ")
        if befehl == "anmelden":
            gid, _, geheimnis = rest.partition(" ")
            with sperre:
                alt = geraete.get(gid)
                if alt and alt[0] != geheimnis:
                    s.sendall(b"belegt\n")
                    return
                geraete[gid] = (geheimnis, s)
            s.sendall(b"ok\n")
            try:
                while s.recv(1024):
                    pass
            except OSError:
                pass
            with sperre:
                if geraete.get(gid, (0, 0))[1] is s:
                    del geraete[gid]
        elif befehl == "verbinden":
            with sperre:
                geraet = geraete.get(rest)
            if not geraet:
                s.sendall(b"offline\n")
                return
            kennung = secrets.token_hex(8)
            gepaart, ende = threading.Event(), threading.Event()
            wartend[kennung] = (s, gepaart, ende)
            geraet[1].sendall(f"gast {kennung}\n".encode())
            s.sendall(b"ok\n")
            if gepaart.wait(60):
                ende.wait()
            wartend.pop(kennung, None)
        elif befehl == "annehmen":
            gast, gepaart, ende = wartend.pop(rest, (None, None, None))
            if gast:
                gepaart.set()
                threading.Thread(target=pumpen, args=(gast, s), daemon=True).start()
                pumpen(s, gast)
                ende.set()
        elif befehl == "online":
            with sperre:
                s.sendall((",".join(i for i in rest.split(",") if i in geraete) + "\n").encode())


class Hersteller(BaseHTTPRequestHandler):
    tokens = {}

    def antwort(self, code, daten, art="application/json"):
        if not isinstance(daten, bytes):
            daten = json.dumps(daten).encode()
        self.send_response(code)
        self.send_header("Content-Type", art)
        self.send_header("Content-Length", str(len(daten)))
        self.end_headers()
        self.wfile.write(daten)

    def do_GET(self):
        name = os.path.basename(args.datei or "")
        if self.path == "/version" and args.version:
            info = {"version": args.version, "hinweis": f"Version {args.version} ist verfügbar.",
                    "hinweisEn": f"Version {args.version} is available."}
            if args.datei:
                with open(args.datei, "rb") as f:
                    info.update(datei=name, sha256=hashlib.sha256(f.read()).hexdigest(),
                                downloadUrl=f"http://{self.headers['Host']}/datei/{name}")
            self.antwort(200, info)
        elif args.datei and self.path == "/datei/" + name:
            with open(args.datei, "rb") as f:
                self.antwort(200, f.read(), "application/octet-stream")
        else:
            self.antwort(404, {"fehler": "unbekannt"})

    def do_POST(self):
        p = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        pfad = self.path.rstrip("/").rsplit("/", 1)[-1]
        if pfad == "lizenz":
            self.antwort(200, {"ok": False, "fehler": "Lizenzserver nicht verfügbar (Stand-in)"})
        elif pfad == "verknuepfen":
            if args.code and p.get("code") == args.code:
                token = secrets.token_hex(16)
                self.tokens[token] = p.get("id")
                self.antwort(200, {"ok": True, "token": token, "konto": "konto-" + args.code})
            else:
                self.antwort(200, {"ok": False, "fehler": "Code ungültig"})
        elif pfad in ("melden", "trennen"):
            ok = p.get("token") in self.tokens
            if ok and pfad == "trennen":
                del self.tokens[p["token"]]
            self.antwort(200, {"ok": ok} if ok else {"ok": False, "fehler": "Token unbekannt"})
        else:
            self.antwort(404, {"fehler": "unbekannt"})


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
relay = socketserver.ThreadingTCPServer((args.host, args.relay), Vermittlung)
threading.Thread(target=relay.serve_forever, daemon=True).start()
print(f"Vermittlung {args.host}:{args.relay}, Hersteller http://{args.host}:{args.http}/", flush=True)
ThreadingHTTPServer((args.host, args.http), Hersteller).serve_forever()
