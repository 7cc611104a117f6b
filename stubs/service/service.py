#!/usr/bin/env python3
"""Stand-in for the vendor's web service, used as the program's HTTP proxy.

Run it and point the program at it (http_proxy=http://127.0.0.1:PORT); every
host the program or a page names is then answered here.  Python 3 stdlib only.

  python3 service.py --port-file FILE --record FILE [--files DIR]
                     [--step URL] [--step-on EVENT URL] ...

--step URL           a command page handed out after event 'finished'
--step-on EVENT URL  a command page handed out after event EVENT
The first step is handed out by /install.php, each following one by the
/callback?event=... that its wait event names.  Every request URL is appended
to --record; /files/<name> serves the files of --files.
"""
import argparse, os, signal, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote

p = argparse.ArgumentParser()
p.add_argument('--port-file', required=True)
p.add_argument('--record', required=True)
p.add_argument('--files')
p.add_argument('--step', dest='steps', action='append', default=[], metavar='URL',
               type=lambda u: ('finished', u))
p.add_argument('--step-on', dest='steps', action='append', nargs=2,
               metavar=('EVENT', 'URL'))
args = p.parse_args()
steps = [tuple(s) for s in args.steps]  # (wait event, url), in order given
handed = 0  # how many steps have been handed out
lock = threading.Lock()
record = open(args.record, 'a')


def take(event):
    """Hand out the next step if it waits for event (None: only the first)."""
    global handed
    with lock:
        first = event is None
        if handed < len(steps) and (handed == 0 if first
                                    else steps[handed][0] == event):
            handed += 1
            return steps[handed - 1][1]


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.0'

    def do_GET(self):
        self.rfile.read(int(self.headers.get('Content-Length') or 0))
        with lock:
            record.write(self.path + '\n')
            record.flush()
        u = urlsplit(self.path)
        path, q = u.path, parse_qs(u.query)
        if path == '/install.php':
            self.answer(take(None))
        elif path == '/callback':
            self.answer(take(q.get('event', [''])[0]))
        elif path.startswith('/files/'):
            name = os.path.basename(unquote(path[7:]))
            f = args.files and name and os.path.join(args.files, name)
            if f and os.path.isfile(f):
                with open(f, 'rb') as h:
                    self.send(200, h.read(), 'application/octet-stream')
            else:
                self.send(404, b'not found', 'text/plain')
        else:
            self.answer(None)

    do_POST = do_HEAD = do_GET

    def answer(self, location):
        if location:
            self.send(302, b'', 'text/html', location)
        else:
            self.send(200, b'<html><body>ok</body></html>', 'text/html')

    def send(self, code, body, ctype, location=None):
        self.send_response(code)
        if location:
            self.send_header('Location', location)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        self.send_header('Connection', 'close')
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(body)

    def log_message(self, *a):
        pass


server = ThreadingHTTPServer(('127.0.0.1', 0), Handler)
server.daemon_threads = True
tmp = args.port_file + '.tmp'
with open(tmp, 'w') as f:
    f.write(str(server.server_address[1]))
os.replace(tmp, args.port_file)


def stop(*_):
    threading.Thread(target=server.shutdown).start()


signal.signal(signal.SIGTERM, stop)
signal.signal(signal.SIGINT, stop)
server.serve_forever()
server.server_close()
record.close()
