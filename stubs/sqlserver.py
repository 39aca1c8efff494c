#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, which can't be had here: a small TDS 7.4 server for
System.Data.SqlClient on 127.0.0.1 that keeps each database in SQLite as FOLDER/<database>.db.
It does what MetPPromo asks of SQL Server: the login, SQL batches (SQLite runs the text) and
stored procedure calls, whose bodies are read from the database's table PROCEDURES(NAME, BODY)
and run by SQLite with the parameters bound by name.
Usage: python3 sqlserver.py PORT USER PASSWORD FOLDER"""
import decimal
import os
import socketserver
import sqlite3
import struct
import sys

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
DONE_ERROR, DONE_COUNT = 0x02, 0x10


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def done(token, status, count=0):
    return struct.pack("<BHHQ", token, status, 0, count)


def token(kind, body):
    return struct.pack("<BH", kind, len(body)) + body


def error(number, severity, message, end=DONE):
    body = struct.pack("<iBBH", number, 1, severity, len(message)) + message.encode("utf-16-le")
    body += b_varchar("") + b_varchar("") + struct.pack("<i", 1)
    return token(0xAA, body) + done(end, DONE_ERROR)


def column(name, declared):
    """COLMETADATA of one result column and the encoder of its values, by its declared type."""
    declared = declared.upper()
    if declared.startswith(("DECIMAL", "NUMERIC")):
        precision, scale = 18, 0
        if "(" in declared:
            precision, scale = ([int(x) for x in declared[declared.index("(") + 1:declared.index(")")].split(",")] + [0])[:2]
        meta = bytes([0x6C, 17, precision, scale])

        def encode(value):
            number = int(decimal.Decimal(str(value)).scaleb(scale))
            return bytes([17, number >= 0]) + abs(number).to_bytes(16, "little")
    elif "INT" in declared:
        size = 2 if "SMALLINT" in declared else 8
        meta = bytes([0x26, size])

        def encode(value):
            return bytes([size]) + int(value).to_bytes(size, "little", signed=True)
    else:
        meta = bytes([0xE7]) + struct.pack("<H", 8000) + COLLATION

        def encode(value):
            text = str(value).encode("utf-16-le")
            return struct.pack("<H", len(text)) + text
    null = b"\xff\xff" if meta[0] == 0xE7 else b"\x00"
    return struct.pack("<IH", 0, 1) + meta + b_varchar(name), lambda v: null if v is None else encode(v)


def parameters(data, pos):
    """Decodes the RPC parameters of the types that MetPPromo sends: decimal, varchar, smallint."""
    values = {}
    while pos < len(data):
        name = data[pos + 1:pos + 1 + 2 * data[pos]].decode("utf-16-le").lstrip("@")
        pos += 2 + 2 * data[pos]
        kind = data[pos]
        if kind in (0x6A, 0x6C):
            scale, size = data[pos + 3], data[pos + 4]
            raw = data[pos + 5:pos + 5 + size]
            number = decimal.Decimal(int.from_bytes(raw[1:], "little") * (1 if raw[:1] == b"\x01" else -1)).scaleb(-scale)
            values[name] = None if size == 0 else int(number) if number == int(number) else float(number)
            pos += 5 + size
        elif kind == 0xA7:
            size = struct.unpack_from("<H", data, pos + 8)[0]
            values[name] = None if size == 0xFFFF else data[pos + 10:pos + 10 + size].decode("cp1252")
            pos += 10 + (0 if size == 0xFFFF else size)
        elif kind == 0x26:
            size = data[pos + 2]
            values[name] = int.from_bytes(data[pos + 3:pos + 3 + size], "little", signed=True) if size else None
            pos += 3 + size
        else:
            raise sqlite3.NotSupportedError("parameter type 0x%02X is not supported" % kind)
    return values


class Session(socketserver.StreamRequestHandler):
    db = None

    def handle(self):
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            if kind == 0x12:
                reply = struct.pack(">BHHBHHB", 0, 11, 6, 1, 17, 1, 0xFF) + bytes([14, 0, 0, 0, 0, 0, 2])
            elif kind == 0x10:
                reply = self.login(data)
            elif kind == 0x01:
                reply = self.batch(data[struct.unpack_from("<I", data)[0]:].decode("utf-16-le"))
            elif kind == 0x03:
                reply = self.call(data[struct.unpack_from("<I", data)[0]:])
            else:
                continue
            self.send(reply)

    def receive(self):
        data = b""
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            data += self.rfile.read(length - 8)
            if status & 1:
                return kind, data

    def send(self, reply):
        chunks = [reply[i:i + 4088] for i in range(0, len(reply), 4088)]
        for number, chunk in enumerate(chunks):
            last = number == len(chunks) - 1
            self.wfile.write(struct.pack(">BBHHBB", 4, last, len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)

    def login(self, data):
        def field(offset):
            start, length = struct.unpack_from("<HH", data, offset)
            return data[start:start + 2 * length]
        user = field(40).decode("utf-16-le")
        password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(44)).decode("utf-16-le")
        database = field(68).decode("utf-16-le")
        if [user, password] != [self.server.user, self.server.password]:
            return error(18456, 14, "Login failed for user '%s'." % user)
        path = os.path.join(self.server.folder, database + ".db")
        if not os.path.isfile(path):
            return error(4060, 11, 'Cannot open database "%s" requested by the login. The login failed.' % database)
        self.db = sqlite3.connect(path, isolation_level=None, check_same_thread=False)
        collation = token(0xE3, bytes([7, 5]) + COLLATION + b"\x00")
        ack = token(0xAD, b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("SQLite stand-in") + bytes([14, 0, 0, 0]))
        return collation + ack + done(DONE, 0)

    def batch(self, sql):
        try:
            cursor = self.db.execute(sql)
            if cursor.description is None:
                return done(DONE, DONE_COUNT, max(cursor.rowcount, 0))
            rows = cursor.fetchall()
            declared = {}
            for (table,) in self.db.execute("SELECT name FROM sqlite_master WHERE type = 'table'").fetchall():
                for info in self.db.execute("SELECT name, type FROM pragma_table_info(?)", (table,)):
                    declared.setdefault(info[0].upper(), info[1])
            columns = [column(d[0], declared.get(d[0].upper(), "")) for d in cursor.description]
            reply = struct.pack("<BH", 0x81, len(columns)) + b"".join(meta for meta, _ in columns)
            for row in rows:
                reply += b"\xd1" + b"".join(encode(value) for (_, encode), value in zip(columns, row))
            return reply + done(DONE, DONE_COUNT, len(rows))
        except sqlite3.Error as e:
            return error(50000, 16, str(e))

    def call(self, data):
        name = data[2:2 + 2 * struct.unpack_from("<H", data)[0]].decode("utf-16-le")
        try:
            values = parameters(data, 4 + len(name) * 2)
            body = self.db.execute("SELECT BODY FROM PROCEDURES WHERE NAME = ? COLLATE NOCASE", (name,)).fetchone()
            if body is None:
                return error(2812, 16, "Could not find stored procedure '%s'." % name, DONEPROC)
            count = self.db.execute(body[0], values).rowcount
            return done(DONEINPROC, DONE_COUNT, max(count, 0)) + struct.pack("<Bi", 0x79, 0) + done(DONEPROC, 0)
        except sqlite3.Error as e:
            return error(50000, 16, str(e), DONEPROC)


if __name__ == "__main__":
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", int(sys.argv[1])), Session)
    server.daemon_threads = True
    server.user, server.password, server.folder = sys.argv[2:5]
    server.serve_forever()
