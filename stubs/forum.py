#!/usr/bin/env python3
"""Stand-in for the forum server (bbs.tianya.cn), its image hosts and the update page (updates.example).
Not the real site: a small local server that the program reaches as its HTTP proxy
(http_proxy=http://127.0.0.1:PORT), so the request path is the full URL. Posts come from a JSON data file,
read again on every request; the markup holds only what the program's regular expressions read.
Start: python3 stubs/forum.py --port PORT [--data FILE]; with --port 0 it picks a free port. Either way it
prints the port it listens on."""
import argparse, html, json, os, re, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
PER_PAGE = 3  # floors a page


def floor_html(floor, number, author):
    user = html.escape(floor["user"])
    if number == 0:
        head = '<span>楼主：<a uname="%s">%s</a></span>' % (user, user)
    else:
        host = '<strong class="host">楼主</strong>' if floor["user"] == author else ""
        head = '<a uname="%s">%s</a>%s<span>%d楼</span>' % (user, user, host, number)
    text = "<br>".join(html.escape(line) for line in floor["text"].split("\n"))
    text += "".join('<img src="http://img.example/loading.gif" original="%s" />' % url for url in floor.get("imgs", []))
    return ('<div class="atl-item"><div class="atl-info">%s<span>时间：%s</span></div>'
            '<div class="bbs-content">%s</div><div class="atl-con-ft clearfix"></div></div>\n' % (head, floor["time"], text))


def post_page(code, post, number):
    floors = post["floors"]
    pages = max(1, -(-len(floors) // PER_PAGE))
    if not 1 <= number <= pages:
        return None
    board, post_no = code.rsplit("-", 1)
    parts = ['<html><body><div id="wrap"><div id="bd">\n',
             '<h1 class="s_title"><span>%s</span></h1>\n' % html.escape(post["title"]),
             '<a href="/list-%s-1.shtml">%s</a>\n' % (board, html.escape(post["board"])),
             '<div class="atl-head"><a uname="%s">%s</a></div>\n' % ((html.escape(post["author"]),) * 2),
             '<a onclick="goPage(this,\'%s\',%s,%d);">跳页</a>\n' % (board, post_no, pages)]
    for i in range((number - 1) * PER_PAGE, min(number * PER_PAGE, len(floors))):
        parts.append(floor_html(floors[i], i, post["author"]))
    if number < pages:
        parts.append('<a href="/post-%s-%d.shtml" class="js-keyboard-next">下一页</a>\n' % (code, number + 1))
    parts.append('</div><div id="foot"></div></div></body></html>\n')
    return "".join(parts)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        with open(self.server.data, encoding="utf-8") as f:
            data = json.load(f)
        if url.hostname == "updates.example":
            self.reply('<html><body><div class="ver"><div class="nick fc03">%s</div><p>%s</p></div></div></body></html>'
                       % (data["version"], data["url"]))
        elif url.hostname == "bbs.tianya.cn":
            m = re.fullmatch(r"/post-(\w+-\d+)-(\d+)\.shtml", url.path)
            post = data["posts"].get(m.group(1)) if m else None
            body = post and post_page(m.group(1), post, int(m.group(2)))
            if body is None:
                self.send_error(404)
                return
            time.sleep(post.get("delay", 0))
            self.reply(body)
        else:  # any other host: an image
            with open(os.path.join(HERE, "pic.png"), "rb") as f:
                self.reply(f.read(), "image/png")

    def reply(self, body, kind="text/html; charset=utf-8"):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--data", default=os.path.join(HERE, "posts.json"))
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.data = args.data
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
