"""Stand-in for `python -m pymobiledevice3` talking to an iPhone whose state is STUB_IPHONE
(unset: plugged in, unlocked, Developer Mode on; developer-mode-off; locked; unplugged)."""
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

COMMANDS = ("amfi developer-mode-status", "amfi reveal-developer-mode", "mounter auto-mount",
            "developer core-device display serve-web")
PAGE = ("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>iPhone</title></head>"
        "<body><h1>iPhone screen</h1><p>The phone's screen is shown here.</p></body></html>").encode()


class Screen(BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(PAGE)))
        self.end_headers()
        self.wfile.write(PAGE)


def main(args):
    state = os.environ.get("STUB_IPHONE", "")
    command = " ".join(args)
    if command == "amfi reveal-developer-mode --help":
        print("Usage: pymobiledevice3 amfi reveal-developer-mode [OPTIONS]")
        return 0
    if command not in COMMANDS:
        print("Usage: pymobiledevice3 amfi|mounter|developer COMMAND [ARGS]...", file=sys.stderr)
        return 2
    if state == "unplugged":
        print("No device connected", file=sys.stderr)
        return 1
    if command == "amfi developer-mode-status":
        print("false" if state == "developer-mode-off" else "true")
    elif command == "amfi reveal-developer-mode":
        print("The Developer Mode switch is now shown in Settings > Privacy & Security.")
    elif command == "mounter auto-mount":
        if state == "locked":
            print("Cannot mount the developer image: the device is locked.", file=sys.stderr)
            return 1
        if state == "developer-mode-off":
            print("Cannot mount the developer image: Developer Mode is off.", file=sys.stderr)
            return 1
        print("Developer image mounted.")
    else:
        server = HTTPServer(("127.0.0.1", 8080), Screen)
        print("Serving the screen on http://127.0.0.1:8080/", flush=True)
        server.serve_forever()
    return 0


sys.exit(main(sys.argv[1:]))
