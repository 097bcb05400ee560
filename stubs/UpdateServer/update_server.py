#!/usr/bin/env python3
"""Stand-in for the update server that SetupTool asks for application, firmware and config updates.

It answers from the files under --root and serves them under /files/:
  setupTool/<version>/<installer>               application versions
  firmware/<model>/<usb|ota>/<version>/<file>   firmware versions; <file>.sig is its signature, made
                                                with signing_key.pem (the developer certificate's key)
  configs/<device id or model>/<file>.json      the config of a device (its checksum is the file's SHA-256)
A newer version than the one asked for answers 200 with its version and link, else 404; a config
whose checksum differs from the one asked for answers 200 with checkSum and link, the same one
304, and no config 404.
POST /api/devices/... records the tracked device and its tracking headers in <root>/tracked.log;
a GET with an apiVersion header is recorded in <root>/api-versions.log.
Usage: update_server.py --root DIR [--port N]   (port 0 picks a free one; the URL is printed first)
"""
import argparse, base64, hashlib, json, os, subprocess, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

SIGNING_KEY = os.path.join(os.path.dirname(os.path.abspath(__file__)), "signing_key.pem")
TRACKING_HEADERS = ("appName", "appVersion", "osName", "osVersion", "UDID")


def version_key(text):
    return [int(p) if p.isdigit() else p for p in text.replace("-", ".").split(".")]


class Handler(BaseHTTPRequestHandler):
    root = "."

    def log_message(self, fmt, *args):
        sys.stderr.write("update-server: " + fmt % args + "\n")

    def reply(self, status, body=b"", content_type="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if status != 304:
            self.wfile.write(body)

    def json(self, value):
        self.reply(200, json.dumps(value).encode())

    def link(self, *parts):
        return "http://%s/files/%s" % (self.headers.get("Host"), "/".join(parts))

    def newest(self, folder, current):
        """The newest version folder under folder that is newer than current, with its first file."""
        path = os.path.join(self.root, folder)
        if not os.path.isdir(path):
            return None
        versions = sorted((v for v in os.listdir(path) if os.path.isdir(os.path.join(path, v))), key=version_key)
        if not versions or version_key(versions[-1]) <= version_key(current):
            return None
        files = sorted(f for f in os.listdir(os.path.join(path, versions[-1])) if not f.endswith(".sig"))
        return versions[-1], files[0] if files else None

    def do_GET(self):
        if self.headers.get("apiVersion"):
            with open(os.path.join(self.root, "api-versions.log"), "a") as f:
                f.write("%s %s\n" % (self.path, self.headers.get("apiVersion")))
        parts = [unquote(p) for p in self.path.split("?")[0].strip("/").split("/") if p]
        if parts[:1] == ["files"]:
            path = os.path.realpath(os.path.join(self.root, *parts[1:]))
            if not path.startswith(os.path.realpath(self.root) + os.sep):
                return self.reply(404)
            if path.endswith(".sig") and not os.path.isfile(path) and os.path.isfile(path[:-4]):
                signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", SIGNING_KEY, path[:-4]],
                                           capture_output=True, check=True).stdout
                return self.reply(200, base64.b64encode(signature), "text/plain")
            if not os.path.isfile(path):
                return self.reply(404)
            with open(path, "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        if len(parts) == 4 and parts[0] == "setupTool":            # setupTool/win/<version>/<company>
            found = self.newest("setupTool", parts[2])
            if found:
                return self.json({"version": found[0], "link": self.link("setupTool", found[0], found[1])})
            return self.reply(404)
        if len(parts) == 7 and parts[0] == "firmware":             # firmware/<model>/<usb|ota>/<parent>/<version>/IPUI/<id>
            folder = "firmware/%s/%s" % (parts[1], parts[2])
            found = self.newest(folder, parts[4])
            if found:
                return self.json({"version": found[0], "link": self.link(folder, found[0], found[1])})
            return self.reply(404)
        if len(parts) == 6 and parts[0] == "configs":              # configs/<model>/<parent>/<checksum>/IPUI/<id>
            for name in (parts[5], parts[1]):
                folder = os.path.join(self.root, "configs", name)
                if os.path.isdir(folder):
                    for file in sorted(os.listdir(folder)):
                        with open(os.path.join(folder, file), "rb") as f:
                            checksum = hashlib.sha256(f.read()).hexdigest()
                        if checksum != parts[3]:
                            return self.json({"checkSum": checksum, "link": self.link("configs", name, file)})
                        return self.reply(304)
            return self.reply(404)
        if not parts:
            return self.json({"version": "1.0"})
        self.reply(404)

    def do_POST(self):
        parts = [p for p in self.path.split("?")[0].strip("/").split("/") if p]
        if parts[:2] != ["api", "devices"]:
            return self.reply(404)
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        headers = " ".join("%s=%s" % (h, self.headers.get(h)) for h in TRACKING_HEADERS)
        with open(os.path.join(self.root, "tracked.log"), "a") as f:
            f.write("/".join(parts[2:]) + " " + headers + "\n")
        self.json({"status": "tracked"})


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--root", required=True)
    parser.add_argument("--port", type=int, default=8642)
    args = parser.parse_args()
    Handler.root = args.root
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
