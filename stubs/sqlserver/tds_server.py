#!/usr/bin/env python3
"""SQL Server stand-in for Library.Core's "sql" path: a small TDS 7.4 listener whose data lives in sqlite.

Not SQL Server. It lets library_Trans and System.Data.SqlClient run unchanged on a machine with no
SQL Server: login is accepted without checking, there is no TLS, and no result rows are returned.
- A SQL batch `CREATE PROCEDURE name @p ... AS body` stores the body under the name; other batch
  text runs in sqlite.
- An RPC call runs the stored body in sqlite with the call's parameters bound to its @name
  placeholders, and reports the rows it changed.
- Transaction-manager requests begin, commit and roll back the sqlite transaction.
- An sqlite error goes back as an ERROR token, so the client raises SqlException.

Usage: python3 tds_server.py PORT [SQLITE_FILE]   (listens on 127.0.0.1; default file: a new temp file)
"""
import datetime
import re
import socketserver
import sqlite3
import struct
import sys
import tempfile
import uuid

PRELOGIN, LOGIN7, SQL_BATCH, RPC, TRANS_MANAGER = 0x12, 0x10, 0x01, 0x03, 0x0E
DONE, DONEPROC = 0xFD, 0xFE
DONE_ERROR, DONE_COUNT = 0x02, 0x10
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
CREATE_PROC = re.compile(r'\s*CREATE\s+PROC(?:EDURE)?\s+(\S+?)\s.*?\bAS\b(.*)', re.I | re.S)


def b_varchar(text):
    data = text.encode('utf-16-le')
    return bytes([len(text)]) + data


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack('<BH', 0xE3, len(body)) + body


def done(token, status=0, count=0, curcmd=0):
    return struct.pack('<BHHQ', token, status, curcmd, count)


def error(message):
    body = (struct.pack('<iBB', 50000, 1, 16) + struct.pack('<H', len(message)) + message.encode('utf-16-le')
            + b_varchar('sqlite') + b_varchar('') + struct.pack('<i', 1))
    return struct.pack('<BH', 0xAA, len(body)) + body


def statements(sql):
    """Splits SQL text into the complete statements that sqlite's execute() takes one at a time."""
    parts, current = [], ''
    for piece in sql.split(';'):
        current += piece + ';'
        if sqlite3.complete_statement(current):
            if current.strip(' \t\r\n;'):
                parts.append(current)
            current = ''
    if current.strip(' \t\r\n;'):
        parts.append(current)
    return parts


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def ucs2(self, chars):
        return self.take(chars * 2).decode('utf-16-le')

    def value(self):
        """Reads one RPC parameter's TYPE_INFO and value; gives a value that sqlite can bind."""
        kind = self.unpack('B')
        if kind in (0x26, 0x68, 0x6D, 0x6F, 0x24):                # INTN BITN FLTN DATETIMN GUID
            self.take(1)
            raw = self.take(self.unpack('B'))
            if not raw:
                return None
            if kind == 0x6D:
                return struct.unpack('<f' if len(raw) == 4 else '<d', raw)[0]
            if kind == 0x6F:
                days, ticks = struct.unpack('<HH' if len(raw) == 4 else '<iI', raw)
                time = datetime.timedelta(minutes=ticks) if len(raw) == 4 else datetime.timedelta(milliseconds=ticks * 10 / 3.0)
                return str(datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days) + time)
            if kind == 0x24:
                return str(uuid.UUID(bytes_le=raw))
            return int.from_bytes(raw, 'little', signed=len(raw) > 1)
        if kind in (0x6A, 0x6C):                                    # DECIMALN NUMERICN
            self.take(2)
            scale = self.unpack('B')
            raw = self.take(self.unpack('B'))
            if not raw:
                return None
            number = int.from_bytes(raw[1:], 'little') * (1 if raw[0] else -1)
            return number / 10 ** scale if scale else number
        if kind in (0xA5, 0xA7, 0xAD, 0xAF, 0xE7, 0xEF):           # var/fixed binary, char, nchar
            size = self.unpack('<H')
            text = kind not in (0xA5, 0xAD)
            if text:
                self.take(5)
            if size == 0xFFFF:
                total = self.unpack('<Q')
                if total == 0xFFFFFFFFFFFFFFFF:
                    return None
                raw, chunk = b'', self.unpack('<I')
                while chunk:
                    raw += self.take(chunk)
                    chunk = self.unpack('<I')
            else:
                length = self.unpack('<H')
                if length == 0xFFFF:
                    return None
                raw = self.take(length)
            return self.decode(kind, raw)
        if kind in (0x22, 0x23, 0x63):                              # IMAGE TEXT NTEXT
            self.take(4)
            if kind != 0x22:
                self.take(5)
            length = self.unpack('<I')
            return None if length == 0xFFFFFFFF else self.decode(kind, self.take(length))
        raise ValueError('parameter type 0x%02X is not supported by this stand-in' % kind)

    @staticmethod
    def decode(kind, raw):
        if kind in (0xE7, 0xEF, 0x63):
            return raw.decode('utf-16-le')
        if kind in (0xA7, 0xAF, 0x23):
            return raw.decode('cp1252')
        return raw


class Session(socketserver.BaseRequestHandler):
    def setup(self):
        self.db = sqlite3.connect(self.server.path, isolation_level=None, timeout=30, check_same_thread=False)
        self.db.execute('CREATE TABLE IF NOT EXISTS stub_procedures (name TEXT PRIMARY KEY, body TEXT)')
        self.packet_size = 4096
        self.transaction = 0

    def finish(self):
        self.db.close()

    def receive(self):
        """Reads one message; gives its type, the first packet's status and the whole payload."""
        kind = first_status = None
        payload = b''
        while True:
            header = self.exact(8)
            if header is None:
                return None, None, None
            packet_type, status, length = struct.unpack('>BBH', header[:4])
            if kind is None:
                kind, first_status = packet_type, status
            payload += self.exact(length - 8)
            if status & 0x01:
                return kind, first_status, payload

    def exact(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        room = self.packet_size - 8
        chunks = [payload[i:i + room] for i in range(0, len(payload), room)] or [b'']
        for number, chunk in enumerate(chunks, 1):
            status = 0x01 if number == len(chunks) else 0x00
            self.request.sendall(struct.pack('>BBHHBB', 0x04, status, len(chunk) + 8, 0, number % 256, 0) + chunk)

    def handle(self):
        while True:
            kind, status, payload = self.receive()
            if kind is None:
                return
            if status & 0x08 and self.db.in_transaction:       # a pooled connection is being reset
                self.db.execute('ROLLBACK')
            if kind == PRELOGIN:
                self.send(self.prelogin())
            elif kind == LOGIN7:
                self.send(self.login(payload))
            else:
                try:
                    reader = Reader(payload, struct.unpack('<I', payload[:4])[0])   # past ALL_HEADERS
                    answer = {SQL_BATCH: self.batch, RPC: self.rpc, TRANS_MANAGER: self.trans}[kind](reader)
                except (sqlite3.Error, ValueError, KeyError) as e:
                    answer = error(str(e)) + done(DONEPROC if kind == RPC else DONE, DONE_ERROR)
                self.send(answer)

    def prelogin(self):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'), (0x03, b''), (0x04, b'\x00')]
        offset, head, data = len(options) * 5 + 1, b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(data), len(value))
            data += value
        return head + b'\xff' + data

    def login(self, payload):
        self.packet_size = struct.unpack('<I', payload[8:12])[0] or 4096
        size = str(self.packet_size)
        ack = bytes([1]) + bytes([0x74, 0, 0, 0x04]) + b_varchar('tds_server.py') + bytes([15, 0, 0, 0])
        return (envchange(1, b_varchar('master'), b_varchar('')) +
                envchange(7, bytes([5]) + COLLATION, b'\x00') +
                struct.pack('<BH', 0xAD, len(ack)) + ack +
                envchange(4, b_varchar(size), b_varchar(size)) +
                done(DONE))

    def run(self, sql, params=None):
        """Runs each statement of sql; gives the number of rows that they changed."""
        count = 0
        for statement in statements(sql):
            cursor = self.db.execute(statement, params or {})
            count += max(cursor.rowcount, 0)
        return count

    def batch(self, reader):
        sql = reader.ucs2((len(reader.data) - reader.pos) // 2)
        proc = CREATE_PROC.match(sql)
        if proc:
            self.db.execute('INSERT OR REPLACE INTO stub_procedures VALUES (?, ?)', (proc.group(1).lower(), proc.group(2)))
            return done(DONE)
        return done(DONE, DONE_COUNT, self.run(sql), 0xC3)

    def rpc(self, reader):
        name = reader.ucs2(reader.unpack('<H'))
        reader.take(2)                                          # option flags
        params = {}
        while reader.pos < len(reader.data):
            param = reader.ucs2(reader.unpack('B'))
            reader.take(1)                                      # status flags
            params[param.lstrip('@')] = reader.value()
        row = self.db.execute('SELECT body FROM stub_procedures WHERE name = ?', (name.lower(),)).fetchone()
        if row is None:
            raise ValueError("Could not find stored procedure '%s'." % name)
        return done(DONEPROC, DONE_COUNT, self.run(row[0], params), 0xE0)

    def trans(self, reader):
        request = reader.unpack('<H')
        if request == 5:
            self.db.execute('BEGIN')
            self.transaction += 1
            return envchange(8, bytes([8]) + struct.pack('<Q', self.transaction), b'\x00') + done(DONE)
        self.db.execute('COMMIT' if request == 7 else 'ROLLBACK')
        return envchange(9 if request == 7 else 10, b'\x00', bytes([8]) + struct.pack('<Q', self.transaction)) + done(DONE)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == '__main__':
    server = Server(('127.0.0.1', int(sys.argv[1])), Session)
    server.path = sys.argv[2] if len(sys.argv) > 2 else tempfile.mkstemp(suffix='.sqlite')[1]
    print('listening on 127.0.0.1:%s, data in %s' % (server.server_address[1], server.path), flush=True)
    server.serve_forever()
