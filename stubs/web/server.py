#!/usr/bin/env python3
"""Stand-in for the three outside web services the program calls, answered over HTTPS on this
machine (stubs/web/setup points their host names here). It does their work from the files it is
given, nothing canned:

  valtatra.com                 /downloads/textsnap.json: the update manifest, built from the
                               release files in <folder>/downloads (TextSnap-Setup-<version>.exe,
                               its notes in TextSnap-Setup-<version>.txt, a line each, and the
                               explanations pack think-pack-<version>.json); /downloads/<file>:
                               the file itself.
  grokipedia.com               /api/full-text-search and /api/page-preview: a search of the pages
                               in <folder>/pages (<slug>.txt: the title on its first line, then
                               the text) and one page's preview.
  YOUR_PROJECT_ID.supabase.co  /functions/v1/lumipedia-crawl: an answer to a question made of the
                               best-matching sentences of the best-matching pages.

Usage: server.py <folder> <certificate.pem> <key.pem> [port]
"""
import hashlib
import json
import os
import re
import ssl
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

FOLDER = os.path.abspath(sys.argv[1])
SETUP = re.compile(r"^TextSnap-Setup-(\d+(?:\.\d+)*)\.exe$")
PACK = re.compile(r"^think-pack-(\d+(?:\.\d+)*)\.json$")


def version_key(v):
    return tuple(int(p) for p in v.split("."))


def releases(pattern):
    """The files in downloads/ that match, newest version first, as (version, name, path)."""
    folder = os.path.join(FOLDER, "downloads")
    found = []
    for name in os.listdir(folder) if os.path.isdir(folder) else []:
        m = pattern.match(name)
        if m:
            found.append((m.group(1), name, os.path.join(folder, name)))
    return sorted(found, key=lambda r: version_key(r[0]), reverse=True)


def described(name, path):
    data = open(path, "rb").read()
    return {"url": "https://valtatra.com/downloads/" + name, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data),
            "date": time.strftime("%Y-%m-%d", time.localtime(os.path.getmtime(path)))}


def manifest():
    setups = releases(SETUP)
    if not setups:
        return None   # nothing published yet: the program reads a 404 as "up to date"
    version, name, path = setups[0]
    m = dict(version=version, **described(name, path))
    m["releases"] = []
    for v, n, p in setups:
        notes = p[:-4] + ".txt"
        lines = [l.strip() for l in open(notes, encoding="utf-8")] if os.path.exists(notes) else []
        m["releases"].append({"version": v, "date": described(n, p)["date"], "notes": [l for l in lines if l]})
    packs = releases(PACK)
    if packs:
        v, n, p = packs[0]
        d = described(n, p)
        m["pack"] = {"version": v, "url": d["url"], "sha256": d["sha256"]}
    return m


def words(text):
    return re.findall(r"[a-z0-9]+", text.lower())


def pages():
    folder = os.path.join(FOLDER, "pages")
    for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
        if name.endswith(".txt"):
            title, _, text = open(os.path.join(folder, name), encoding="utf-8").read().partition("\n")
            yield {"slug": name[:-4], "title": title.strip(), "content": text.strip()}


def ranked(query):
    """Pages holding any of the query's words, best first: a word in the title counts five times."""
    wanted = set(w for w in words(query) if len(w) > 1)
    scored = []
    for p in pages():
        title, body = words(p["title"]), words(p["content"])
        score = sum(5 * title.count(w) + body.count(w) for w in wanted)
        if score:
            scored.append((score, p))
    scored.sort(key=lambda s: -s[0])
    return wanted, scored


def first_paragraph(text):
    return text.split("\n\n")[0].replace("\n", " ").strip()


def search(q, limit, offset):
    _, scored = ranked(q)
    return {"total_count": len(scored), "results": [
        {"slug": p["slug"], "title": p["title"], "snippet": first_paragraph(p["content"])[:200], "relevance": s}
        for s, p in scored[offset:offset + limit]]}


def answer(q):
    """The sentences of the three best pages that hold most of the question's words, in page order."""
    wanted, scored = ranked(q)
    sentences = []
    for rank, (_, p) in enumerate(scored[:3]):
        for s in re.split(r"(?<=[.!?])\s+", p["content"].replace("\n", " ")):
            hits = len(wanted & set(words(s)))
            if hits:
                sentences.append((-hits, rank, len(sentences), s.strip()))
    best = sorted(sorted(sentences)[:4], key=lambda s: (s[1], s[2]))
    return {"query": q, "answer": " ".join(s[3] for s in best),
            "sources": [{"title": p["title"], "url": "https://grokipedia.com/page/" + p["slug"]} for _, p in scored[:3]]}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body, kind="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if host == "valtatra.com" and url.path == "/downloads/textsnap.json":
            m = manifest()
            return self.send(200, m) if m else self.send(404, {"error": "not published"})
        if host == "valtatra.com" and url.path.startswith("/downloads/"):
            path = os.path.join(FOLDER, "downloads", os.path.basename(url.path))
            if os.path.isfile(path):
                return self.send(200, open(path, "rb").read(), "application/octet-stream")
        if host == "grokipedia.com" and url.path == "/api/full-text-search":
            return self.send(200, search(q.get("query", ""), int(q.get("limit", "10")), int(q.get("offset", "0"))))
        if host == "grokipedia.com" and url.path == "/api/page-preview":
            for p in pages():
                if p["slug"] == q.get("slug"):
                    preview = {"slug": p["slug"], "title": p["title"], "description": first_paragraph(p["content"])}
                    if q.get("content") == "1":
                        preview["content"] = p["content"]
                    return self.send(200, {"page": preview})
        self.send(404, {"error": "not found"})

    def do_POST(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if host.endswith(".supabase.co") and urlsplit(self.path).path == "/functions/v1/lumipedia-crawl":
            try:
                q = json.loads(body.decode("utf-8")).get("q", "")
            except ValueError:
                return self.send(400, {"error": "the body isn't JSON"})
            return self.send(200, answer(q))
        self.send(404, {"error": "not found"})

    def log_message(self, form, *args):
        sys.stderr.write("%s %s\n" % (self.address_string(), form % args))


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[4]) if len(sys.argv) > 4 else 443), Handler)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(sys.argv[2], sys.argv[3])
server.socket = tls.wrap_socket(server.socket, server_side=True)
server.serve_forever()
