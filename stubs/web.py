#!/usr/bin/env python3
"""Stand-in for the outside web that Links reaches; not the real services.

It serves, on 127.0.0.1 only:
- the proxy-list server: GET http://<any host>/proxy-list.php, on every port;
- the HTTP proxies that the list names (absolute-URI GET requests), which demand a user and
  password when started with --user and --password;
- the result pages of Google, Exalead, Alexa and Icerocket, computed from a small link index
  (links.txt beside this file: lines "PAGE TARGET", a page's address and an address it links to).

Usage: python3 stubs/web.py [--port 8080] [--proxies 5] [--user U --password P] [--index FILE]
The list is served on --port, the proxies on the ports after it (every port is free-chosen when
--port is 0). The first line printed names the list port, then the proxy ports.
"""
import argparse
import base64
import html
import os
import re
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit


def plain(address):
    """The address with http:// and www. removed, as the matching rule compares them."""
    for prefix in ('http://', 'www.'):
        if address.startswith(prefix):
            address = address[len(prefix):]
    return address


def linking_pages(index, address):
    """The index's distinct pages, in file order, that link to the address."""
    address = plain(address)
    pages = []
    if not address:
        return pages
    for page, target in index:
        target = plain(target)
        if (target == address or target.startswith(address + '/')) and page not in pages:
            pages.append(page)
    return pages


def searched_address(query):
    """The address of a search: q holds it as is, quoted, or behind link:."""
    query = query.strip()
    if query.startswith('link:'):
        query = query[len('link:'):]
    return query.strip('\'"')


def google(index, query):
    raw = query.get('q', [''])[0]
    pages = linking_pages(index, searched_address(raw))
    start = int(query.get('start', ['0'])[0])
    body = ''
    if not pages:
        body += '<p>Your search - %s - did not match any documents.</p>' % html.escape(raw)
    for page in pages[start:start + 10]:
        body += '<h3 class="r"><a href="/url?q=%s&amp;sa=U">%s</a></h3>' % (page, html.escape(page))
    if len(pages) > 10:
        for other in range(0, len(pages), 10):
            if other != start:
                body += '<a class="fl" href="/search?q=%s&amp;start=%d">%d</a>' % (quote(raw), other, other // 10 + 1)
    return '<!doctype html><html><body>%s</body></html>' % body


def exalead(index, query):
    address = searched_address(query.get('q', [''])[0])
    per_page = int(query.get('elements_per_page', ['10'])[0])
    start = int(query.get('start_index', ['0'])[0])
    pages = linking_pages(index, address)[start:start + per_page]
    body = ''.join('<li><a class="url" href="%s">%s</a></li>' % (page, html.escape(page)) for page in pages)
    if not pages:
        body = '<p>No document matched your search.</p>'
    return '\n\n\n\n<!DOCTYPE html>\n<html><body><ul>%s</ul></body></html>\n' % body


def alexa(index, page_number, address):
    hosts = []
    for page in linking_pages(index, address):
        host = urlsplit(page).hostname
        if host not in hosts:
            hosts.append(host)
    start = page_number * 20
    body = ''.join('<div class="site-listing"><p>%s</p></div>' % host for host in hosts[start:start + 20])
    return '<!DOCTYPE html>\n<html><body>%s</body></html>\n' % body


def icerocket(index, query):
    address = searched_address(query.get('q', [''])[0])
    start = int(query.get('p', ['0'])[0]) * 10
    pages = linking_pages(index, address)[start:start + 10]
    body = ''.join('<a class="main_link" href="%s">%s</a>' % (page, html.escape(page)) for page in pages)
    if not pages:
        body = "<p>We didn't find any posts containing %s</p>" % html.escape(address)
    return '<!DOCTYPE html>\n<html><body>%s</body></html>' % body


class Handler(BaseHTTPRequestHandler):
    def log_message(self, format, *args):
        pass

    def send_text(self, status, text, headers=()):
        data = text.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'text/html; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        server = self.server
        parts = urlsplit(self.path)
        host = (parts.hostname or '').lower()
        query = parse_qs(parts.query)

        if parts.path == '/proxy-list.php':
            items = ''.join('\n<li>127.0.0.1:%d</li>' % port for port in server.web.proxy_ports)
            return self.send_text(200, items + '\n')

        if server.is_proxy and server.web.credentials:
            given = self.headers.get('Proxy-Authorization', '')
            if given != 'Basic ' + server.web.credentials:
                return self.send_text(407, 'Proxy authentication required',
                                      [('Proxy-Authenticate', 'Basic realm="proxy"')])

        index = server.web.index
        alexa_path = re.match(r'^/site/linksin;(\d+)/(.+)$', parts.path)
        if host.startswith('www.google.') and parts.path == '/search':
            return self.send_text(200, google(index, query))
        if host == 'www.exalead.com' and parts.path == '/search/web/results/':
            return self.send_text(200, exalead(index, query))
        if host == 'www.alexa.com' and alexa_path:
            return self.send_text(200, alexa(index, int(alexa_path.group(1)), unquote(alexa_path.group(2))))
        if host == 'www.icerocket.com' and parts.path == '/search':
            return self.send_text(200, icerocket(index, query))
        self.send_text(502, 'Bad gateway: %s is not served here' % html.escape(host))


class Web:
    def __init__(self, index, credentials):
        self.index = index
        self.credentials = credentials
        self.proxy_ports = []


def main():
    parser = argparse.ArgumentParser(description='Stand-in web for Links.')
    parser.add_argument('--port', type=int, default=8080)
    parser.add_argument('--proxies', type=int, default=5)
    parser.add_argument('--user', default='')
    parser.add_argument('--password', default='')
    parser.add_argument('--index', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'links.txt'))
    args = parser.parse_args()

    with open(args.index, encoding='utf-8') as f:
        index = [tuple(line.split()) for line in f if len(line.split()) == 2]
    credentials = ''
    if args.user:
        credentials = base64.b64encode(('%s:%s' % (args.user, args.password)).encode()).decode()
    web = Web(index, credentials)

    servers = []
    for number in range(args.proxies + 1):
        port = args.port + number if args.port else 0
        server = ThreadingHTTPServer(('127.0.0.1', port), Handler)
        server.web = web
        server.is_proxy = number > 0
        servers.append(server)
    web.proxy_ports = [server.server_address[1] for server in servers[1:]]

    print(' '.join(str(server.server_address[1]) for server in servers), flush=True)
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    servers[0].serve_forever()


if __name__ == '__main__':
    main()
