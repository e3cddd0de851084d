#!/usr/bin/env python3
"""Stand-in for the game's server, which is not rebuilt here: what ServerInfo asks of it,
over HTTPS, from the players in players.json.
  osu.gameserver.example  GET /web/launcher/status       online, stable, lazer
                          GET /web/launcher/user?u=NAME  one player, 404 for an unknown name
  a.gameserver.example    GET /<id>                      that player's avatar (PNG)
  server.py CERT KEY [PORT]   (start.sh makes the certificate and points both names here)"""
import json
import os
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, os.path.join(HERE, '..', 'site'))
from pictures import png  # noqa: E402

FIELDS = ('id', 'username', 'pp', 'rank', 'accuracy', 'level', 'relax_pp', 'relax_rank')


def players():
    with open(os.path.join(HERE, 'players.json')) as f:
        return json.load(f)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        host = (self.headers.get('Host') or '').split(':')[0]
        url = urlparse(self.path)
        if host == 'osu.gameserver.example' and url.path == '/web/launcher/status':
            playing = [p['playing'] for p in players() if p['playing']]
            return self.reply(200, 'application/json', json.dumps(
                {'online': len(playing), 'stable': playing.count('stable'), 'lazer': playing.count('lazer')}).encode())
        if host == 'osu.gameserver.example' and url.path == '/web/launcher/user':
            name = parse_qs(url.query).get('u', [''])[0]
            for p in players():
                if p['username'].lower() == name.lower():
                    return self.reply(200, 'application/json', json.dumps({k: p[k] for k in FIELDS}).encode())
            return self.reply(404, 'application/json', b'{"error": "no such user"}')
        if host == 'a.gameserver.example':
            for p in players():
                if url.path == '/%d' % p['id']:
                    return self.reply(200, 'image/png', png(128, 128, p['colour'], (250, 250, 250), (40, 40, 40)))
        self.reply(404, 'text/plain', b'not found')

    def reply(self, status, kind, body):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[3]) if len(sys.argv) > 3 else 443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
