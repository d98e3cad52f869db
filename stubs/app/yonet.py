"""Stand-in for the CodeNestia Python application (app/yonet.py), which is a separate program.

It does only what the launcher and the setup program call: it publishes a session in
<profile>/oturum.txt, answers /health, /api/checkIdle and /api/stopForUpdate on 127.0.0.1, and as
a service stops on the line "stop" on standard input. Port: CODENESTIA_PORT, else 8765.
"""
import argparse, http.server, json, os, secrets, sys, threading, time

parser = argparse.ArgumentParser()
parser.add_argument("--no-browser", action="store_true")
parser.add_argument("--profile", required=True)
parser.add_argument("--service", action="store_true")
parser.add_argument("--source")
options = parser.parse_args()
os.makedirs(options.profile, exist_ok=True)
session_file = os.path.join(options.profile, "oturum.txt")
port = int(os.environ.get("CODENESTIA_PORT", "8765"))
origin = "http://127.0.0.1:%d" % port
token = secrets.token_urlsafe(36)


def log(text):
    with open(os.path.join(options.profile, "yonet.log"), "a", encoding="utf-8") as handle:
        handle.write("%s pid %d: %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), os.getpid(), text))


def stop(reason):
    if os.path.exists(session_file):
        os.remove(session_file)
    log("stop: " + reason)
    os._exit(0)


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/health":
            self.answer(200, {"application": "CodeNestia", "pid": os.getpid()})
        else:
            self.answer(404, {"error": "not found"})

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path not in ("/api/checkIdle", "/api/stopForUpdate"):
            return self.answer(404, {"error": "not found"})
        if self.headers.get("Origin") != origin or self.headers.get("X-Session") != token:
            return self.answer(403, {"error": "forbidden"})
        self.answer(200, {"ok": True})
        if self.path == "/api/stopForUpdate":
            self.wfile.flush()
            stop("stopForUpdate")

    def log_message(self, *args):
        pass


log("start: " + " ".join(sys.argv[1:]))
try:
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
except OSError as error:
    log("port %d: %s" % (port, error))
    sys.exit(1)
log("port %d, source %s" % (port, options.source or "-"))
with open(session_file, "w", encoding="utf-8") as handle:
    handle.write(origin + "/#" + token)
if options.service:
    def watch_input():
        for line in sys.stdin:
            if line.strip() == "stop":
                stop("stop on standard input")
    threading.Thread(target=watch_input, daemon=True).start()
server.serve_forever()
