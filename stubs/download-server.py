#!/usr/bin/env python3
# 替身：這個谷下載伺服器（真正的伺服器這裡拿不到）。只用 Python 標準函式庫。
# 啟動時走過 GAME_DIR，照 SetupForm.LoadManifest 讀的格式做出清單，在 127.0.0.1 上提供：
#   /manifest.json（任何查詢字串）：清單
#   /b/{sha256}：那個片段（或 --setup 檔案）的內容，整段 200，或依 Range: bytes=a-b / bytes=a- 回 206
# 其他路徑一律 404；每個請求都記在 stderr。
# 加上 --pak OUT 時改當安裝包打包工具的替身：照 ReadPakManifest / ExtractFromPak 讀的格式寫出 .pak 就結束。
import argparse, hashlib, json, os, re, shutil, struct, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def build(a):
    """依 GAME_DIR 做出清單，和 sha256 → (檔案, 位置, 大小) 的對照表"""
    files, blobs = [], {}
    for root, dirs, names in os.walk(a.game_dir):
        dirs.sort()
        for name in sorted(names):
            full = os.path.join(root, name)
            whole, chunks, off = hashlib.sha256(), [], 0
            with open(full, "rb") as f:
                for data in iter(lambda: f.read(a.chunk), b""):
                    whole.update(data)
                    h = hashlib.sha256(data).hexdigest()
                    chunks.append([h, len(data)])
                    blobs[h] = (full, off, len(data))
                    off += len(data)
            rel = os.path.relpath(full, a.game_dir).replace(os.sep, "/")
            files.append({"p": rel, "size": off, "sha256": whole.hexdigest(), "chunks": chunks})
    manifest = {"version": a.version, "versionName": a.name, "note": a.note, "removed": a.removed, "files": files}
    if a.setup:
        with open(a.setup, "rb") as f:
            data = f.read()
        manifest["setup"] = {"sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}
        blobs[manifest["setup"]["sha256"]] = (a.setup, 0, len(data))
    return manifest, blobs


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/manifest.json":
            return self.reply(200, self.server.manifest)
        m = re.fullmatch(r"/b/([0-9a-f]{64})", path)
        if not m or m.group(1) not in self.server.blobs:
            return self.reply(404, b"not found")
        name, off, size = self.server.blobs[m.group(1)]
        with open(name, "rb") as f:
            f.seek(off)
            data = f.read(size)
        r = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if not r:
            return self.reply(200, data)
        first = int(r.group(1))
        last = min(int(r.group(2)) if r.group(2) else size - 1, size - 1)
        self.reply(206, data[first:last + 1], {"Content-Range": "bytes %d-%d/%d" % (first, last, size)})

    def reply(self, code, body, headers={}):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers.items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (fmt % args, self.headers.get("Range", "")))
        sys.stderr.flush()


def main():
    p = argparse.ArgumentParser(description="這個谷下載伺服器的替身")
    p.add_argument("game_dir")
    p.add_argument("--port", type=int, default=8765)
    p.add_argument("--version", default="1")
    p.add_argument("--name", default="")
    p.add_argument("--note", default="")
    p.add_argument("--removed", nargs="*", default=[])
    p.add_argument("--setup")
    p.add_argument("--chunk", type=int, default=16 * 1024 * 1024)
    p.add_argument("--pak")
    a = p.parse_args()
    manifest, blobs = build(a)
    head = json.dumps(manifest, ensure_ascii=False).encode("utf-8")
    if a.pak:
        # "NGPAK1" 加兩個 0、清單長度（little-endian 64 位元）、清單 JSON，再依清單順序接上每個檔案
        with open(a.pak, "wb") as out:
            out.write(b"NGPAK1\0\0" + struct.pack("<q", len(head)) + head)
            for f in manifest["files"]:
                with open(os.path.join(a.game_dir, f["p"]), "rb") as src:
                    shutil.copyfileobj(src, out)
        return
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.manifest = head
    server.blobs = blobs
    sys.stderr.write("serving %s on http://127.0.0.1:%d\n" % (a.game_dir, a.port))
    sys.stderr.flush()
    server.serve_forever()


if __name__ == "__main__":
    main()
