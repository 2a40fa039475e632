#!/usr/bin/env python3
"""Stand-in for the installer's download host (OnlinePayload.BaseUrl), which this machine cannot reach.

Given a folder, it builds the archive that Setup.Install reads: every file under its relative
path, plus package.sha256 with one "sha256  path" line a file. It serves the archive cut into
16 MiB pieces 0.bin, 1.bin, ... over plain HTTP on 127.0.0.1.

  python3 stubs/download_host.py FOLDER              prints the settings and serves until stopped
  python3 stubs/download_host.py FOLDER COMMAND ...  runs COMMAND with the settings, exits with its code
"""
import hashlib, http.server, io, os, subprocess, sys, threading, zipfile

CHUNK = 16777216


def archive(folder):
    buffer, lines = io.BytesIO(), []
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_STORED) as zip:
        for top, _, names in sorted(os.walk(folder)):
            for name in sorted(names):
                path = os.path.join(top, name)
                relative = os.path.relpath(path, folder).replace(os.sep, "/")
                with open(path, "rb") as f:
                    data = f.read()
                zip.writestr(relative, data)
                lines.append(hashlib.sha256(data).hexdigest() + "  " + relative)
        zip.writestr("package.sha256", "\n".join(lines) + "\n")
    return buffer.getvalue()


def main():
    data = archive(sys.argv[1])

    class Pieces(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            name = self.path.rsplit("/", 1)[-1]
            if not (name.endswith(".bin") and name[:-4].isdigit()) or int(name[:-4]) * CHUNK >= len(data):
                self.send_error(404)
                return
            start = int(name[:-4]) * CHUNK
            piece = data[start:start + CHUNK]
            self.send_response(200)
            self.send_header("Content-Length", str(len(piece)))
            self.end_headers()
            self.wfile.write(piece)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Pieces)
    settings = {"SETUP_PAYLOAD_URL": "http://127.0.0.1:%d/" % server.server_port,
                "SETUP_PAYLOAD_SIZE": str(len(data)),
                "SETUP_PAYLOAD_SHA256": hashlib.sha256(data).hexdigest().upper()}
    if len(sys.argv) == 2:
        for key, value in settings.items():
            print("%s=%s" % (key, value), flush=True)
        server.serve_forever()
    threading.Thread(target=server.serve_forever, daemon=True).start()
    sys.exit(subprocess.call(sys.argv[2:], env=dict(os.environ, **settings)))


if __name__ == "__main__":
    main()
