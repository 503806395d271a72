#!/usr/bin/env python3
"""Stand-in for an IPTV provider (an Xtream Codes style server), which can't be had here.

It serves a folder of media laid out as
    ROOT/live/<category>/<channel>.<ext>
    ROOT/movie/<category>/<film>.<ext>            (a <film>.txt beside it is the plot)
    ROOT/series/<category>/<series>/S01E02 <title>.<ext>
with exactly what Provider.cs calls: player_api.php (login, categories, streams, series, vod and
series info, guide tables), the stream paths /live|movie|series/USER/PASS/ID.EXT with byte ranges,
get.php (the M3U export), a plain playlist /playlist.m3u whose url-tvg names the XMLTV guide
(/guide.xml, also as /guide.xml.gz), and an image for each stream_icon/cover (a frame of the video,
cut by ffmpeg). The guide is computed from the channel names and the clock: half-hour slots.

    python3 stubs/provider.py ROOT --user demo --password secret [--port 8765]
"""
import argparse, base64, datetime, gzip, json, os, re, subprocess, threading, time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs, quote

KINDS = ("live", "movie", "series")
MEDIA = (".mp4", ".mkv", ".ts", ".avi", ".mov", ".webm")
SLOT = 1800


def probe(path):
    """Length in seconds, read by ffprobe."""
    try:
        out = subprocess.run(["ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", path],
                             capture_output=True, text=True, timeout=20).stdout.strip()
        return int(float(out))
    except (ValueError, OSError, subprocess.SubprocessError):
        return 0


class Catalogue:
    """Everything the server knows, read from the folder at each request, so files added later show."""

    def __init__(self, root):
        self.root = root

    def scan(self):
        categories = {k: [] for k in KINDS}
        items, files = [], {}
        next_id = 1
        for kind in KINDS:
            base = os.path.join(self.root, kind)
            for number, category in enumerate(sorted(os.listdir(base)) if os.path.isdir(base) else [], 1):
                folder = os.path.join(base, category)
                if not os.path.isdir(folder):
                    continue
                category_id = str({"live": 100, "movie": 200, "series": 300}[kind] + number)
                categories[kind].append({"category_id": category_id, "category_name": category, "parent_id": 0})
                for name in sorted(os.listdir(folder)):
                    path = os.path.join(folder, name)
                    if kind == "series" and os.path.isdir(path):
                        episodes = []
                        for episode in sorted(os.listdir(path)):
                            match = re.match(r"S(\d+)E(\d+)\s*(.*)$", os.path.splitext(episode)[0], re.I)
                            if match and episode.lower().endswith(MEDIA):
                                files[str(next_id)] = os.path.join(path, episode)
                                episodes.append({"id": str(next_id), "season": int(match.group(1)), "episode": int(match.group(2)),
                                                 "title": match.group(3) or os.path.splitext(episode)[0], "path": os.path.join(path, episode)})
                                next_id += 1
                        if episodes:
                            items.append({"kind": kind, "id": str(next_id), "name": name, "category_id": category_id,
                                          "category": category, "path": path, "episodes": episodes, "image": episodes[0]["path"]})
                            next_id += 1
                    elif name.lower().endswith(MEDIA):
                        files[str(next_id)] = path
                        items.append({"kind": kind, "id": str(next_id), "name": os.path.splitext(name)[0], "category_id": category_id,
                                      "category": category, "path": path, "image": path})
                        next_id += 1
        return categories, items, files


def plot(item):
    side = os.path.splitext(item["path"])[0] + ".txt" if item["kind"] != "series" else os.path.join(item["path"], "plot.txt")
    try:
        with open(side, encoding="utf-8") as f:
            return f.read().strip()
    except OSError:
        return ""


def epg_id(item):
    return re.sub(r"[^a-z0-9]+", ".", item["name"].lower()).strip(".")


def guide(item, start, end):
    """Half-hour programmes of a channel between two Unix times, named after the channel and slot."""
    rows = []
    slot = start - start % SLOT
    while slot < end:
        local = datetime.datetime.fromtimestamp(slot)
        rows.append({"start": slot, "stop": slot + SLOT, "title": "%s %s" % (item["name"], local.strftime("%H:%M")),
                     "description": "%s · %s · %s–%s" % (item["name"], item["category"], local.strftime("%H:%M"),
                                                         datetime.datetime.fromtimestamp(slot + SLOT).strftime("%H:%M"))})
        slot += SLOT
    return rows


def b64(text):
    return base64.b64encode(text.encode("utf-8")).decode("ascii")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "ProviderStandIn/1"

    def log_message(self, *args):
        pass

    def base(self):
        return "http://" + (self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_port)

    def send(self, status, body, kind="application/json", extra=None):
        data = body if isinstance(body, bytes) else (json.dumps(body, ensure_ascii=False) if not isinstance(body, str) else body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        for key, value in (extra or {}).items():
            self.send_header(key, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def authorised(self, user, password):
        return user == self.server.user and password == self.server.password

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        categories, items, files = self.server.catalogue.scan()
        path = url.path
        if path == "/player_api.php":
            return self.api(query, categories, items)
        if path == "/get.php":
            if not self.authorised(query.get("username"), query.get("password")):
                return self.send(403, "", "text/plain")
            return self.send(200, self.playlist(items, query.get("type", "m3u_plus") == "m3u", "/xmltv.php?username=%s&password=%s" % (quote(self.server.user), quote(self.server.password))), "audio/x-mpegurl")
        if path == "/playlist.m3u":
            return self.send(200, self.playlist(items, False, "guide.xml.gz" if query.get("gz") else "guide.xml"), "audio/x-mpegurl")
        if path in ("/guide.xml", "/guide.xml.gz", "/xmltv.php"):
            body = self.xmltv(items).encode("utf-8")
            return self.send(200, gzip.compress(body) if path.endswith(".gz") else body, "application/gzip" if path.endswith(".gz") else "application/xml")
        match = re.match(r"^/images/(\d+)\.jpg$", path)
        if match:
            return self.image(match.group(1), items)
        match = re.match(r"^/(live|movie|series)/([^/]+)/([^/]+)/(\d+)\.(\w+)$", path)
        if match:
            from urllib.parse import unquote
            if not self.authorised(unquote(match.group(2)), unquote(match.group(3))):
                return self.send(403, "", "text/plain")
            if match.group(4) not in files:
                return self.send(404, "", "text/plain")
            return self.stream(files[match.group(4)])
        self.send(404, "", "text/plain")

    def api(self, query, categories, items):
        if not self.authorised(query.get("username"), query.get("password")):
            return self.send(200, {"user_info": {"auth": 0}})
        action = query.get("action", "")
        now = int(time.time())
        art = lambda item: "%s/images/%s.jpg" % (self.base(), item["id"])
        if action == "":
            return self.send(200, {"user_info": {"username": self.server.user, "password": self.server.password, "auth": 1, "status": "Active",
                                                 "exp_date": str(now + 30 * 86400), "max_connections": "1", "active_cons": "0"},
                                   "server_info": {"url": self.headers.get("Host", ""), "timestamp_now": now}})
        for kind, name in (("live", "live"), ("movie", "vod"), ("series", "series")):
            if action == "get_%s_categories" % name:
                return self.send(200, categories[kind])
        added = lambda item: str(int(os.path.getmtime(item["path"])))
        if action == "get_live_streams":
            return self.send(200, [{"num": n, "name": i["name"], "stream_type": "live", "stream_id": int(i["id"]), "stream_icon": art(i),
                                    "epg_channel_id": epg_id(i), "added": added(i), "category_id": i["category_id"]}
                                   for n, i in enumerate([i for i in items if i["kind"] == "live"], 1)])
        if action == "get_vod_streams":
            return self.send(200, [{"num": n, "name": i["name"], "stream_type": "movie", "stream_id": int(i["id"]), "stream_icon": art(i),
                                    "added": added(i), "category_id": i["category_id"],
                                    "container_extension": os.path.splitext(i["path"])[1][1:]}
                                   for n, i in enumerate([i for i in items if i["kind"] == "movie"], 1)])
        if action == "get_series":
            return self.send(200, [{"num": n, "name": i["name"], "series_id": int(i["id"]), "cover": art(i), "plot": plot(i),
                                    "last_modified": added(i), "category_id": i["category_id"]}
                                   for n, i in enumerate([i for i in items if i["kind"] == "series"], 1)])
        if action == "get_vod_info":
            item = next((i for i in items if i["kind"] == "movie" and i["id"] == query.get("vod_id")), None)
            if item is None:
                return self.send(200, {"info": [], "movie_data": []})
            seconds = probe(item["path"])
            return self.send(200, {"info": {"name": item["name"], "plot": plot(item), "movie_image": art(item), "duration_secs": seconds,
                                            "duration": "%02d:%02d:%02d" % (seconds // 3600, seconds // 60 % 60, seconds % 60)},
                                   "movie_data": {"stream_id": int(item["id"]), "name": item["name"],
                                                  "container_extension": os.path.splitext(item["path"])[1][1:]}})
        if action == "get_series_info":
            item = next((i for i in items if i["kind"] == "series" and i["id"] == query.get("series_id")), None)
            if item is None:
                return self.send(200, {"episodes": []})
            seasons = {}
            for e in item["episodes"]:
                seasons.setdefault(str(e["season"]), []).append({"id": e["id"], "episode_num": e["episode"], "title": e["title"], "season": e["season"],
                                                                 "container_extension": os.path.splitext(e["path"])[1][1:],
                                                                 "info": {"duration_secs": probe(e["path"])}})
            return self.send(200, {"info": {"name": item["name"], "cover": art(item), "plot": plot(item)}, "episodes": seasons})
        if action in ("get_simple_data_table", "get_short_epg"):
            item = next((i for i in items if i["kind"] == "live" and i["id"] == query.get("stream_id")), None)
            if item is None:
                return self.send(200, {"epg_listings": []})
            if action == "get_simple_data_table":
                midnight = int(time.mktime(datetime.date.today().timetuple()))
                rows = guide(item, midnight, midnight + 86400)
            else:
                rows = guide(item, now, now + SLOT * int(query.get("limit", "4")))
            return self.send(200, {"epg_listings": [{"id": str(r["start"]), "epg_id": epg_id(item), "title": b64(r["title"]), "description": b64(r["description"]),
                                                     "start": datetime.datetime.fromtimestamp(r["start"]).strftime("%Y-%m-%d %H:%M:%S"),
                                                     "end": datetime.datetime.fromtimestamp(r["stop"]).strftime("%Y-%m-%d %H:%M:%S"),
                                                     "start_timestamp": str(r["start"]), "stop_timestamp": str(r["stop"]),
                                                     "now_playing": 1 if r["start"] <= now < r["stop"] else 0} for r in rows]})
        self.send(200, [])

    def playlist(self, items, flat, tvg):
        """The export: with attributes and kind paths, or flat (type=m3u): names and /live/ paths only."""
        user, password = quote(self.server.user), quote(self.server.password)
        lines = ['#EXTM3U url-tvg="%s"' % (tvg if tvg.startswith("guide") else self.base() + tvg)] if not flat else ["#EXTM3U"]
        for item in items:
            entries = [(e, "%s S%02dE%02d" % (item["name"], e["season"], e["episode"]), "series") for e in item["episodes"]] if item["kind"] == "series" else [(item, item["name"], item["kind"])]
            for entry, name, kind in entries:
                ext = "ts" if flat else os.path.splitext(entry["path"])[1][1:]
                url = "%s/%s/%s/%s/%s.%s" % (self.base(), "live" if flat else kind, user, password, entry["id"], ext)
                if flat:
                    lines.append("#EXTINF:-1,%s" % name)
                else:
                    lines.append('#EXTINF:-1 tvg-id="%s" tvg-name="%s" tvg-logo="%s/images/%s.jpg" group-title="%s",%s' % (
                        epg_id(item) if kind == "live" else "", name, self.base(), item["id"], item["category"], name))
                lines.append(url)
        return "\n".join(lines) + "\n"

    def xmltv(self, items):
        from xml.sax.saxutils import escape, quoteattr
        midnight = int(time.mktime(datetime.date.today().timetuple()))
        stamp = lambda t: datetime.datetime.fromtimestamp(t, datetime.timezone.utc).strftime("%Y%m%d%H%M%S +0000")
        out = ['<?xml version="1.0" encoding="UTF-8"?>', "<tv>"]
        live = [i for i in items if i["kind"] == "live"]
        for item in live:
            out.append('<channel id=%s><display-name>%s</display-name></channel>' % (quoteattr(epg_id(item)), escape(item["name"])))
        for item in live:
            for r in guide(item, midnight, midnight + 86400):
                out.append('<programme start="%s" stop="%s" channel=%s><title>%s</title><desc>%s</desc></programme>' % (
                    stamp(r["start"]), stamp(r["stop"]), quoteattr(epg_id(item)), escape(r["title"]), escape(r["description"])))
        out.append("</tv>")
        return "\n".join(out)

    def image(self, identifier, items):
        item = next((i for i in items if i["id"] == identifier), None)
        if item is None:
            return self.send(404, "", "text/plain")
        cache = os.path.join(self.server.cache, identifier + ".jpg")
        with self.server.lock:
            if not os.path.exists(cache):
                subprocess.run(["ffmpeg", "-loglevel", "error", "-y", "-ss", "1", "-i", item["image"], "-frames:v", "1", "-vf", "scale=320:-2", cache],
                               timeout=30, check=False)
        if not os.path.exists(cache):
            return self.send(404, "", "text/plain")
        with open(cache, "rb") as f:
            self.send(200, f.read(), "image/jpeg")

    def stream(self, path):
        size = os.path.getsize(path)
        start, end = 0, size - 1
        match = re.match(r"bytes=(\d*)-(\d*)$", self.headers.get("Range", ""))
        if match and (match.group(1) or match.group(2)):
            if match.group(1):
                start = int(match.group(1))
                end = min(int(match.group(2)), size - 1) if match.group(2) else size - 1
            else:
                start = max(0, size - int(match.group(2)))
            if start >= size or start > end:
                return self.send(416, b"", "text/plain", {"Content-Range": "bytes */%d" % size})
        self.send_response(206 if match and (match.group(1) or match.group(2)) else 200)
        self.send_header("Content-Type", "video/mp4")
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Content-Length", str(end - start + 1))
        if match and (match.group(1) or match.group(2)):
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.end_headers()
        if self.command == "HEAD":
            return
        with open(path, "rb") as f:
            f.seek(start)
            left = end - start + 1
            try:
                while left > 0:
                    chunk = f.read(min(65536, left))
                    if not chunk:
                        break
                    self.wfile.write(chunk)
                    left -= len(chunk)
            except (BrokenPipeError, ConnectionResetError):
                pass


def main():
    parser = argparse.ArgumentParser(description="IPTV provider stand-in")
    parser.add_argument("root")
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8765)
    args = parser.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    server.catalogue, server.user, server.password = Catalogue(os.path.abspath(args.root)), args.user, args.password
    server.cache, server.lock = os.path.join(os.path.abspath(args.root), ".images"), threading.Lock()
    os.makedirs(server.cache, exist_ok=True)
    print("provider on http://%s:%d" % (args.host, server.server_port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
