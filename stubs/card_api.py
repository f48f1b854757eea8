#!/usr/bin/env python3
"""Stand-in for the card-sending web API: takes POST /oam/api/sendActionablemessages on loopback
and appends each card it accepts as one JSON line to an outbox file.
Usage: card_api.py PORT TOKEN OUTBOX (port 0 takes a free one); prints the port it listens on."""
import http.server, json, sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != '/oam/api/sendActionablemessages':
            return self.answer(404, {'error': 'no such path'})
        if self.headers.get('Authorization1') != 'Basic ' + self.server.token:
            return self.answer(401, {'error': 'wrong token'})
        try:
            card = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))))
            if not all(isinstance(card.get(key), str) for key in ('mailId', 'mailSubject', 'guid')):
                raise ValueError
        except (ValueError, AttributeError):
            return self.answer(400, {'error': 'a card is JSON with mailId, mailSubject and guid'})
        with open(self.server.outbox, 'a') as outbox:
            outbox.write(json.dumps(card) + '\n')
        self.answer(200, {'guid': card['guid'], 'status': 'sent'})

    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    server.token, server.outbox = sys.argv[2], sys.argv[3]
    print(server.server_address[1], flush=True)
    server.serve_forever()
