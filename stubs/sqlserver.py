"""Stand-in for SQL Server Express (.\\sqlexpress), since no SQL Server runs here.
Speaks the little TDS that System.Data.SqlClient uses for resetRecord, and runs each
statement on the SQLite file named as its one argument. Usage: sqlserver.py FILE"""
import socketserver, sqlite3, struct, sys, threading

COLLATION = b'\x09\x04\xd0\x00\x34'


def done(status, count):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


PRELOGIN = struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + b'\x0f\0\x07\xd0\0\0\x02'
ACK = b'\x01\x74\0\0\x04\x04' + 'stub'.encode('utf-16le') + bytes(4)
LOGIN = (struct.pack('<BHBB', 0xE3, 8, 7, 5) + COLLATION + b'\0'
         + struct.pack('<BH', 0xAD, len(ACK)) + ACK + done(0, 0))


def text(value):
    data = value.encode('utf-16le')
    return struct.pack('<H', len(data)) + data


def parse(kind, data):
    data = data[struct.unpack('<I', data[:4])[0]:]
    if kind == 0x01:
        return data.decode('utf-16le'), {}
    i, params = 6, []
    while i < len(data):
        n = 2 * data[i]
        name = data[i + 1:i + 1 + n].decode('utf-16le')
        i += n + 2
        if data[i] == 0x26:
            size = data[i + 2]
            value = int.from_bytes(data[i + 3:i + 3 + size], 'little', signed=True) if size else None
            i += 3 + size
        else:
            size = struct.unpack('<H', data[i + 8:i + 10])[0]
            value = None if size == 0xFFFF else data[i + 10:i + 10 + size].decode('utf-16le')
            i += 10 + (0 if value is None else size)
        params.append((name[1:], value))
    return params[0][1], dict(params[2:])


def run(db, sql, params):
    try:
        cursor = db.execute(sql, params)
    except sqlite3.Error as error:
        message = str(error)
        body = struct.pack('<IBBH', 50000, 1, 16, len(message)) + message.encode('utf-16le') + bytes(6)
        return struct.pack('<BH', 0xAA, len(body)) + body + done(0x02, 0)
    if cursor.description is None:
        return done(0x10, cursor.rowcount)
    reply = struct.pack('<BH', 0x81, len(cursor.description))
    for column in cursor.description:
        name = column[0].encode('utf-16le')
        reply += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLLATION + bytes([len(name) // 2]) + name
    rows = cursor.fetchall()
    for row in rows:
        reply += b'\xd1' + b''.join(b'\xff\xff' if v is None else text(str(v)) for v in row)
    return reply + done(0x10, len(rows))


class Tds(socketserver.StreamRequestHandler):
    def handle(self):
        db = sqlite3.connect(sys.argv[1], isolation_level=None)
        data = b''
        while head := self.rfile.read(8):
            data += self.rfile.read(struct.unpack('>H', head[2:4])[0] - 8)
            if not head[1] & 1:
                continue
            reply = {0x12: PRELOGIN, 0x10: LOGIN}.get(head[0]) or run(db, *parse(head[0], data))
            data = b''
            while reply:
                chunk, reply = reply[:4088], reply[4088:]
                self.wfile.write(struct.pack('>BBHHBB', 4, not reply, len(chunk) + 8, 0, 1, 0) + chunk)


class Browser(socketserver.BaseRequestHandler):
    def handle(self):
        answer = f'ServerName;localhost;InstanceName;SQLEXPRESS;IsClustered;No;Version;15.0.2000.5;tcp;{tds.server_address[1]};;'
        self.request[1].sendto(b'\x05' + struct.pack('<H', len(answer)) + answer.encode(), self.client_address)


tds = socketserver.ThreadingTCPServer(('127.0.0.1', 0), Tds)
threading.Thread(target=socketserver.UDPServer(('127.0.0.1', 1434), Browser).serve_forever, daemon=True).start()
print('SQL Server stand-in listening on 127.0.0.1 port', tds.server_address[1], flush=True)
tds.serve_forever()
