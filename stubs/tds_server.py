#!/usr/bin/env python3
"""Stand-in for SQL Server: a small TDS 7.4 server on loopback that hands the SQL of each batch
or sp_executesql call to a SQLite file and answers with what SQLite returns.
Usage: tds_server.py PORT DBFILE (port 0 takes a free one); prints the port it listens on.
A new DBFILE gets the table from src/adaptive_card_queue.sql."""
import os, socketserver, sqlite3, struct, sys

SCHEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'src', 'adaptive_card_queue.sql')
PACKET = 4096
PLP_NULL = b'\xff' * 8
COLLATION = b'\x09\x04\xd0\x00\x34'
# PRELOGIN answer: VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte: not supported).
PRELOGIN = bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2])


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def done(status=0, command=0, count=0):
    return struct.pack('<BHHQ', 0xFD, status, command, count)


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def login_ack():
    """LOGINACK for TDS 7.4, after the server's collation, which the client writes into parameters."""
    collation = token(0xE3, bytes([7, 5]) + COLLATION + bytes([0]))
    return collation + token(0xAD, bytes([1, 0x74, 0, 0, 4]) + b_varchar('stub') + bytes([14, 0, 0, 0])) + done()


def error(message):
    body = struct.pack('<iBBH', 50000, 1, 16, len(message)) + message.encode('utf-16-le')
    return token(0xAA, body + b_varchar('stub') + b_varchar('') + struct.pack('<i', 1)) + done(0x02)


def plp(value):
    """A value of an NVARCHAR(MAX) column, in one chunk; None stays NULL."""
    if value is None:
        return PLP_NULL
    data = str(value).encode('utf-16-le')
    return struct.pack('<Q', len(data)) + (struct.pack('<I', len(data)) + data if data else b'') + bytes(4)


def result(cursor):
    rows = cursor.fetchall()
    out = struct.pack('<BH', 0x81, len(cursor.description))
    for column in cursor.description:
        out += struct.pack('<IHBH', 0, 1, 0xE7, 0xFFFF) + COLLATION + b_varchar(column[0])
    for row in rows:
        out += b'\xd1' + b''.join(plp(value) for value in row)
    return out + done(0x10, 0xC1, len(rows))


def rpc(data):
    """sp_executesql: the statement, its declarations, then named NVARCHAR parameters."""
    pos = struct.unpack_from('<I', data)[0]  # past ALL_HEADERS, the procedure's name or id, and its flags
    name_length = struct.unpack_from('<H', data, pos)[0]
    pos += 2 + (2 if name_length == 0xFFFF else 2 * name_length) + 2
    names, values = [], []
    while pos < len(data):  # each parameter: name, status, type, max length, collation, value
        names.append(data[pos + 1:pos + 1 + 2 * data[pos]].decode('utf-16-le').lstrip('@'))
        pos += 1 + 2 * data[pos] + 1
        kind, size = struct.unpack_from('<BH', data, pos)
        if kind != 0xE7:
            raise ValueError('only NVARCHAR parameters are taken, not type 0x%02X' % kind)
        pos += 8
        if size == 0xFFFF:  # NVARCHAR(MAX): a total length, then chunks up to one of length 0
            raw = None if data[pos:pos + 8] == PLP_NULL else b''
            pos += 8
            while raw is not None:
                chunk = struct.unpack_from('<I', data, pos)[0]
                pos += 4
                if not chunk:
                    break
                raw, pos = raw + data[pos:pos + chunk], pos + chunk
        else:
            length = struct.unpack_from('<H', data, pos)[0]
            pos += 2
            raw = None if length == 0xFFFF else data[pos:pos + length]
            pos += len(raw or b'')
        values.append(None if raw is None else raw.decode('utf-16-le'))
    return values[0], dict(zip(names[2:], values[2:]))


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(self.server.path, isolation_level=None)
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            if kind == 0x12:
                self.send(PRELOGIN)
            elif kind == 0x10:
                self.send(login_ack())
            elif kind == 0x06:
                self.send(done(0x20))
            else:
                self.send(self.execute(kind, data))

    def execute(self, kind, data):
        try:
            if kind == 0x03:
                cursor = self.db.execute(*rpc(data))
            else:
                cursor = self.db.execute(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'))
        except (sqlite3.Error, ValueError) as e:
            return error(str(e))
        return result(cursor) if cursor.description else done(0x10, 0, max(cursor.rowcount, 0))

    def receive(self):
        message = b''
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            message += self.rfile.read(length - 8)
            if status & 1:
                return kind, message

    def send(self, reply):
        parts = [reply[i:i + PACKET - 8] for i in range(0, len(reply), PACKET - 8)]
        for number, part in enumerate(parts, 1):
            last = int(number == len(parts))
            self.wfile.write(struct.pack('>BBHHBB', 4, last, len(part) + 8, 0, number % 256, 0) + part)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == '__main__':
    port, path = int(sys.argv[1]), sys.argv[2]
    if not os.path.exists(path):
        with open(SCHEMA) as schema:
            sqlite3.connect(path).executescript(schema.read())
    server = Server(('127.0.0.1', port), Handler)
    server.path = path
    print(server.server_address[1], flush=True)
    server.serve_forever()
