#!/usr/bin/env python3
"""A stand-in for the marketplace (s.taobao.com), its mall (list.tmall.com) and their login pages,
which no machine here reaches. It is an HTTP proxy on 127.0.0.1, so the URLs in Search.cs stay as
they are: point http_proxy (or WebRequest.DefaultWebProxy) at it. https comes through CONNECT and is
served inside TLS with its own certificate, made on first start and imported for Mono on each.
Usage: python3 stubs/taobao_site.py PORT [SEARCH_LIMIT]
"""
import html, http.server, json, os, ssl, subprocess, sys, time
from urllib.parse import parse_qs, quote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
CERT, KEY = os.path.join(HERE, "taobao_site.pem"), os.path.join(HERE, "taobao_site.key")
SEARCH_LIMIT = int(sys.argv[2]) if len(sys.argv) > 2 else 1000  # marketplace searches a minute
searches = []

# The catalogue: every colour and style of each kind, 72 items a kind.
COLOURS = ["红色", "白色", "黑色", "蓝色", "粉色", "绿色", "黄色", "紫色"]
STYLES = ["修身", "宽松", "复古", "碎花", "长款", "短款", "雪纺", "针织", "蕾丝"]
KINDS = ["连衣裙", "衬衫"]
SHOPS = ["小雨服饰旗舰店", "衣尚坊", "美美女装", "森林家", "青木小铺"]
ITEMS = [{"nid": str(520000 + n), "title": c + s + k, "price": "%.2f" % (19 + n * 37 % 480),
          "nick": SHOPS[n % len(SHOPS)]}
         for n, (k, c, s) in enumerate((k, c, s) for k in KINDS for c in COLOURS for s in STYLES)]


def find(query, encoding, per_page):
    """The page of items whose title holds q, after s of them, in the order that sort asks for."""
    args = parse_qs(query, encoding=encoding)
    q = args.get("q", [""])[0].strip()
    found = [i for i in ITEMS if q and q in i["title"]]
    sort = args.get("sort", [""])[0]
    if sort in ("price-asc", "price-desc"):
        found.sort(key=lambda i: float(i["price"]), reverse=sort == "price-desc")
    start = int(args.get("s", ["0"])[0] or 0)
    return found[start:start + per_page]


def marketplace(url):
    now = time.time()
    searches[:] = [t for t in searches if now - t < 60] + [now]
    if len(searches) > SEARCH_LIMIT:
        return 302, "https://login.taobao.com/member/login.jhtml?redirectURL=" + quote(url, safe=""), None
    auctions = [{"nid": i["nid"], "raw_title": i["title"], "detail_url": "//item.taobao.com/item.htm?id=" + i["nid"],
                 "view_price": i["price"], "nick": i["nick"]} for i in find(urlsplit(url).query, "gbk", 44)]
    data = json.dumps({"auctions": auctions, "recommendAuctions": []}, ensure_ascii=False, separators=(",", ":"))
    page = ('<html><head><meta charset="utf-8"><title>淘宝搜索</title></head><body><script>\n'
            'g_page_config = {"pageName":"mainsrp","mods":{"itemlist":{"status":"show","data":%s}}};\n'
            '</script></body></html>' % data)
    return 200, None, page.encode("utf-8")


def mall(url, cookie):
    if not cookie:
        return 302, "https://login.tmall.com/?redirectURL=" + quote(url, safe=""), None
    cards = "".join(
        '<div class="product" data-id="{0}"><div class="product-iWrap"><p class="productPrice"><em>{1}</em></p>'
        '<p class="productTitle"><a href="//detail.tmall.com/item.htm?id={0}" title="{2}">{2}</a></p>'
        '<div class="productShop"><a class="productShop-name" href="//store.tmall.com/">{3}</a></div></div></div>\n'
        .format(i["nid"], i["price"], html.escape(i["title"]), html.escape(i["nick"]))
        for i in find(urlsplit(url).query, "utf-8", 60))
    page = ('<html><head><meta charset="gbk"><title>天猫搜索</title></head><body>\n'
            '<div id="J_ItemList">\n%s</div></body></html>' % cards)
    return 200, None, page.encode("gbk")


class Proxy(http.server.BaseHTTPRequestHandler):
    tunnel = None

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.tunnel = self.path.split(":")[0]
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile("rb"), self.connection.makefile("wb")
        self.close_connection = False

    def do_GET(self):
        url = self.path if self.tunnel is None else "https://" + self.tunnel + self.path
        parts = urlsplit(url)
        if parts.hostname == "s.taobao.com" and parts.path == "/search":
            status, location, body = marketplace(url)
        elif parts.hostname == "list.tmall.com" and parts.path == "/search_product.htm":
            status, location, body = mall(url, self.headers.get("Cookie", "").strip())
        elif parts.hostname in ("login.taobao.com", "login.tmall.com"):
            status, location, body = 200, None, "<html><body><h1>登录</h1><form>账号 <input name=\"u\"></form></body></html>".encode("utf-8")
        else:
            status, location, body = 404, None, b"not served by the stand-in"
        self.send_response(status)
        if location:
            self.send_header("Location", location)
        body = body or b""
        self.send_header("Content-Type", "text/html")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)


def main():
    if not os.path.exists(CERT):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=list.tmall.com", "-keyout", KEY, "-out", CERT, "-addext",
                        "subjectAltName=DNS:list.tmall.com,DNS:login.taobao.com,DNS:login.tmall.com"],
                       check=True, capture_output=True)
    # cert-sync trusts just this certificate; when it replaces one of the same name, its first pass
    # drops both from Mono's BTLS store, and the second adds it back.
    for _ in range(2):
        subprocess.run(["cert-sync", "--user", CERT], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Proxy)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(CERT, KEY)
    print("stand-in site on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
