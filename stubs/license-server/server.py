# Stand-in for the licence server, which cannot be had here: not the real server. It listens on
# 127.0.0.1 at the port given on its command line and answers every activation with a refusal
# and a reason; it never accepts a key.
#   python3 server.py 5180    then run the app with SCREENRECORDER_LICENSE_URL=http://localhost:5180/
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            email = json.loads(self.rfile.read(length) or b"{}").get("email", "")
        except ValueError:
            email = ""
        if self.path.rstrip("/") == "/api/activate":
            self.answer(403, {"reason": f"The licence key is not valid for {email or 'this e-mail'}."})
        else:
            self.answer(404, {"reason": "Unknown address."})

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
