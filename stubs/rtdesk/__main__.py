"""Stand-in for the rtdesk web service (the real one is not in this repository).

Started by the desktop host in the project root as
    PYTHON -m rtdesk --port PORT --data DATA --host-window HWND --host-pipe PIPE
and serves on 127.0.0.1:PORT only, JSON in and out, errors as {"error": "..."}:
    GET  /                           small page that talks to the host through window.chrome.webview
    GET  /api/health                 {"ok": true}
    GET  /api/host/drag-paths?ids=[] {"paths": [...]}: each id is a file name directly in DATA
    POST /api/host/surfaces/close    {"surface", "reason"}, kept in memory, answered with the count
    POST /api/host/shutdown          {"ok": true}, then the process ends with exit code 0
    POST /api/host/call              {"method", "params"} forwarded over the host's bridge pipe
/api/host/call answers {"result": RESULT} (wrapped so lists and plain values survive), or 502 with
{"error": ...} when the bridge replies with an error or cannot be reached. Bridge pipe: one JSON
object per line, UTF-8, one connection per call; on Windows \\\\.\\pipe\\NAME, elsewhere (Mono) the
Unix socket $TMPDIR/CoreFxPipe_NAME (/tmp without TMPDIR). Standard library only.
"""

import argparse
import itertools
import json
import os
import socket
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path, PurePath
from urllib.parse import parse_qs, urlsplit

BRIDGE_TIMEOUT = 60.0

PAGE = """<!DOCTYPE html>
<html lang="de">
<head><meta charset="utf-8"><title>RobuDesk</title></head>
<body>
<h1>RobuDesk</h1>
<p id="state">Verbinde mit dem Host &hellip;</p>
<ul id="log"></ul>
<script>
const surface = %s;
const log = document.getElementById("log");
function show(text) { const item = document.createElement("li"); item.textContent = text; log.appendChild(item); }
const view = window.chrome && window.chrome.webview;
if (!view) {
  document.getElementById("state").textContent = "Keine Host-Verbindung (window.chrome.webview fehlt).";
} else {
  view.addEventListener("message", function (event) { show(JSON.stringify(event.data)); });
  document.getElementById("state").textContent = "Oberfläche " + surface;
  view.postMessage({id: 1, method: "describe", params: {surface: surface}});
}
</script>
</body>
</html>
"""


class RequestError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


class Bridge:
    """One connection per call to the host's pipe, ids counting up."""

    def __init__(self, name):
        self.name = name
        self.ids = itertools.count(1)
        self.lock = threading.Lock()

    def call(self, method, params):
        if not self.name:
            raise RequestError(503, "Keine Host-Verbindung angegeben (--host-pipe fehlt).")
        with self.lock:
            request_id = next(self.ids)
        line = json.dumps({"id": request_id, "method": method, "params": params}, ensure_ascii=False)
        try:
            raw = self._exchange(line.encode("utf-8") + b"\n")
            reply = json.loads(raw.decode("utf-8"))
            if not isinstance(reply, dict):
                raise ValueError("Antwort ist kein JSON-Objekt")
        except Exception as error:
            raise RequestError(502, "Host-Verbindung fehlgeschlagen: %s" % (str(error) or type(error).__name__))
        if reply.get("error") is not None:
            raise RequestError(502, reply["error"])
        return reply.get("result")

    def _exchange(self, data):
        if os.name == "nt":
            return self._exchange_windows(data)
        path = os.path.join(os.environ.get("TMPDIR") or "/tmp", "CoreFxPipe_" + self.name)
        with socket.socket(socket.AF_UNIX, socket.SOCK_STREAM) as connection:
            connection.settimeout(BRIDGE_TIMEOUT)
            connection.connect(path)
            connection.sendall(data)
            received = b""
            while b"\n" not in received:
                chunk = connection.recv(65536)
                if not chunk:
                    break
                received += chunk
        if not received.strip():
            raise ConnectionError("Leere Antwort")
        return received.split(b"\n", 1)[0]

    def _exchange_windows(self, data):
        # A pipe opened as a file has no timeout, so the exchange runs in a worker thread.
        outcome = {}
        pipe = open("\\\\.\\pipe\\" + self.name, "r+b", buffering=0)

        def work():
            try:
                pipe.write(data)
                outcome["line"] = pipe.readline()
            except Exception as error:
                outcome["error"] = error

        worker = threading.Thread(target=work, daemon=True)
        worker.start()
        worker.join(BRIDGE_TIMEOUT)
        try:
            pipe.close()
        except OSError:
            pass
        if worker.is_alive():
            raise TimeoutError("Zeitüberschreitung nach %d s" % BRIDGE_TIMEOUT)
        if "error" in outcome:
            raise outcome["error"]
        if not outcome.get("line", b"").strip():
            raise ConnectionError("Leere Antwort")
        return outcome["line"]


class Service:
    def __init__(self, data, host_window, host_pipe):
        self.data = data
        self.host_window = host_window
        self.bridge = Bridge(host_pipe)
        self.surface = str(uuid.uuid4())
        self.closed = []
        self.lock = threading.Lock()
        self.server = None

    def drag_paths(self, query):
        values = parse_qs(query).get("ids")
        if not values:
            raise RequestError(400, "Parameter ids fehlt.")
        try:
            ids = json.loads(values[0])
        except ValueError:
            raise RequestError(400, "Parameter ids ist kein gültiges JSON.")
        if not isinstance(ids, list) or not all(isinstance(item, str) for item in ids):
            raise RequestError(400, "Parameter ids muss eine Liste von Zeichenketten sein.")
        paths = []
        for item in ids:
            path = os.path.join(self.data, item)
            inside = (item not in ("", ".", "..") and "/" not in item and "\\" not in item
                      and "\0" not in item and PurePath(item).name == item)
            if not inside or not os.path.isfile(path):
                raise RequestError(404, "Unbekanntes Element: %s" % item)
            paths.append(path)
        return {"paths": paths}

    def close_surface(self, body):
        with self.lock:
            self.closed.append((body.get("surface"), body.get("reason")))
            count = len(self.closed)
        return {"ok": True, "surface": body.get("surface"), "reason": body.get("reason"), "closed": count}

    def call(self, body):
        method = body.get("method")
        if not isinstance(method, str) or not method:
            raise RequestError(400, "Feld method fehlt.")
        params = body.get("params")
        return {"result": self.bridge.call(method, {} if params is None else params)}


class Handler(BaseHTTPRequestHandler):
    service = None  # set in main

    def log_message(self, format, *args):
        pass

    def send_body(self, status, content, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(content)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(content)

    def send_json(self, status, value):
        self.send_body(status, json.dumps(value, ensure_ascii=False).encode("utf-8"),
                       "application/json; charset=utf-8")

    def read_body(self):
        try:
            length = int(self.headers.get("Content-Length") or 0)
        except ValueError:
            raise RequestError(400, "Ungültige Inhaltslänge.")
        raw = self.rfile.read(length) if length > 0 else b""
        if not raw.strip():
            return {}
        try:
            body = json.loads(raw.decode("utf-8"))
        except ValueError:
            raise RequestError(400, "Ungültiger JSON-Inhalt.")
        if not isinstance(body, dict):
            raise RequestError(400, "Der Inhalt muss ein JSON-Objekt sein.")
        return body

    def dispatch(self, method):
        service = self.service
        url = urlsplit(self.path)
        try:
            if method == "GET" and url.path == "/":
                page = PAGE % json.dumps(service.surface)
                self.send_body(200, page.encode("utf-8"), "text/html; charset=utf-8")
                return
            if method == "GET" and url.path == "/api/health":
                result = {"ok": True}
            elif method == "GET" and url.path == "/api/host/drag-paths":
                result = service.drag_paths(url.query)
            elif method == "POST" and url.path == "/api/host/surfaces/close":
                result = service.close_surface(self.read_body())
            elif method == "POST" and url.path == "/api/host/call":
                result = service.call(self.read_body())
            elif method == "POST" and url.path == "/api/host/shutdown":
                self.read_body()
                self.close_connection = True
                self.send_json(200, {"ok": True})
                threading.Thread(target=service.server.shutdown).start()
                return
            else:
                raise RequestError(404, "Nicht gefunden: %s" % url.path)
            self.send_json(200, result)
        except RequestError as error:
            message = error.args[0] if error.args else ""
            self.send_json(error.status, {"error": message})
        except Exception as error:
            print("rtdesk: Fehler bei %s %s: %r" % (method, self.path, error), file=sys.stderr)
            self.send_json(500, {"error": "Interner Fehler: %s" % error})

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")


class Server(ThreadingHTTPServer):
    # On Windows SO_REUSEADDR would let a second server bind a port already in use.
    allow_reuse_address = os.name != "nt"
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(prog="rtdesk", description="RobuDesk-Dienst (Stand-in)")
    parser.add_argument("--port", type=int)
    parser.add_argument("--data")
    parser.add_argument("--host-window")
    parser.add_argument("--host-pipe")
    args = parser.parse_args()
    if args.port is None or not args.data:
        print("rtdesk: --port und --data sind erforderlich.", file=sys.stderr)
        return 2
    data = Path(args.data).resolve()
    if not data.is_dir():
        print("rtdesk: Datenordner nicht gefunden: %s" % data, file=sys.stderr)
        return 1
    service = Service(str(data), args.host_window, args.host_pipe)
    Handler.service = service
    try:
        service.server = Server(("127.0.0.1", args.port), Handler)
    except OSError as error:
        print("rtdesk: Port %d kann nicht geöffnet werden: %s" % (args.port, error), file=sys.stderr)
        return 1
    try:
        service.server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        service.server.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
