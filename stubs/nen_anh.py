#!/usr/bin/env python3
# Stand-in for the public map-tile servers, which cannot be reached here (PVTDL_NEN_ANH points at it).
# python3 stubs/nen_anh.py PORT: any GET gets a plain 256x256 PNG whose colour follows a
# checkerboard on the last two numbers of the path, so that the stitching can be seen.
import re, struct, sys, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MAU = ((120, 170, 210), (235, 225, 170))


def png(rgb):
    def khoi(loai, du):
        return struct.pack(">I", len(du)) + loai + du + struct.pack(">I", zlib.crc32(loai + du) & 0xFFFFFFFF)
    hang = b"\x00" + bytes(rgb) * 256
    return (b"\x89PNG\r\n\x1a\n" + khoi(b"IHDR", struct.pack(">IIBBBBB", 256, 256, 8, 2, 0, 0, 0))
            + khoi(b"IDAT", zlib.compress(hang * 256)) + khoi(b"IEND", b""))


O = [png(m) for m in MAU]


class XuLy(BaseHTTPRequestHandler):
    def do_GET(self):
        so = [int(s) for s in re.findall(r"\d+", self.path.split("?")[0])][-2:]
        du = O[sum(so) % 2]
        self.send_response(200)
        self.send_header("Content-Type", "image/png")
        self.send_header("Content-Length", str(len(du)))
        self.end_headers()
        self.wfile.write(du)

    def log_message(self, *a):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer.request_queue_size = 64   # tiles are asked for many at a time
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), XuLy).serve_forever()
