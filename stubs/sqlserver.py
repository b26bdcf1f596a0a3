#!/usr/bin/env python3
"""Stand-in for SQL Server: a TDS 7.4 server that takes logins and stored-procedure calls (RPC).
Each call's parameters are appended as one CSV line to <procedure>.csv in the data folder.
Usage: sqlserver.py PORT LOGIN PASSWORD DATA_FOLDER"""
import csv, datetime, os, socketserver, struct, sys, threading

LOGIN, PASSWORD, DATA = None, None, None
write_lock = threading.Lock()


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind, status=0):
    return bytes([kind]) + struct.pack("<HHQ", status, 0, 0)


def envchange(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def text(self, chars):
        return self.take(chars * 2).decode("utf-16-le")


def read_value(r):
    """Reads one RPC parameter's TYPE_INFO and value, as the procedure call sends them; None for NULL."""
    kind = r.unpack("<B")
    if kind in (0x26, 0x6D, 0x6F):  # INTN, FLTN, DATETIMN
        r.unpack("<B")
        size = r.unpack("<B")
        raw = r.take(size)
        if size == 0:
            return None
        if kind == 0x26:
            return int.from_bytes(raw, "little", signed=size > 1)
        if kind == 0x6D:
            return struct.unpack("<d", raw)[0]
        days, ticks = struct.unpack("<iI", raw)
        return datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, milliseconds=ticks * 10 / 3)
    if kind == 0xE7:  # NVARCHAR
        r.take(7)  # maximum length, collation
        size = r.unpack("<H")
        return None if size == 0xFFFF else r.take(size).decode("utf-16-le")
    raise ValueError("type 0x%02X not supported" % kind)


class Handler(socketserver.BaseRequestHandler):
    def read_message(self):
        kind, payload = None, b""
        while True:
            head = self.recv_exact(8)
            if head is None:
                return None, None
            kind, status, length = struct.unpack(">BBH", head[:4])
            payload += self.recv_exact(length - 8)
            if status & 0x01:
                return kind, payload

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send_message(self, kind, payload):
        self.request.sendall(struct.pack(">BBHHBB", kind, 0x01, len(payload) + 8, 0, 1, 0) + payload)

    def handle(self):
        while True:
            kind, payload = self.read_message()
            if kind is None:
                return
            if kind == 0x12:
                self.prelogin()
            elif kind == 0x10:
                if not self.login(payload):
                    return
            elif kind == 0x03:
                self.rpc(payload)
            else:
                self.send_message(0x04, self.error(102, "Only RPC calls are served here.") + done(0xFD, 0x0002))

    def prelogin(self):
        # VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off), terminator
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x04, b"\x00")]
        offset = len(options) * 5 + 1
        head, body = b"", b""
        for number, data in options:
            head += struct.pack(">BHH", number, offset + len(body), len(data))
            body += data
        self.send_message(0x04, head + b"\xFF" + body)

    def error(self, number, message, severity=16):
        return token(0xAA, struct.pack("<iBB", number, 1, severity) + us_varchar(message)
                     + b_varchar("stub") + b_varchar("") + struct.pack("<i", 1))

    def login(self, payload):
        def field(at):
            offset, chars = struct.unpack("<HH", payload[at:at + 4])
            return payload[offset:offset + chars * 2]
        user = field(40).decode("utf-16-le")
        password = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode("utf-16-le")
        database = field(68).decode("utf-16-le") or "master"
        if (user, password) != (LOGIN, PASSWORD):
            self.send_message(0x04, self.error(18456, "Login failed for user '%s'." % user, 14) + done(0xFD, 0x0002))
            return False
        collation = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
        ack = token(0xAD, b"\x01" + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("Microsoft SQL Server") + bytes([15, 0, 0x07, 0xD0]))
        self.send_message(0x04, envchange(1, b_varchar(database), b_varchar("master"))
                          + envchange(7, bytes([5]) + collation, b"\x00")
                          + envchange(4, b_varchar("4096"), b_varchar("4096")) + ack + done(0xFD))
        return True

    def rpc(self, payload):
        r = Reader(payload)
        r.take(r.unpack("<I") - 4)  # ALL_HEADERS, its length included
        chars = r.unpack("<H")
        procedure = "proc%d" % r.unpack("<H") if chars == 0xFFFF else r.text(chars)
        r.unpack("<H")
        names, values = [], []
        try:
            while r.pos < len(r.data):
                names.append(r.text(r.unpack("<B")))
                r.unpack("<B")
                values.append(read_value(r))
        except ValueError as e:
            self.send_message(0x04, self.error(8016, str(e)) + done(0xFE, 0x0002))
            return
        name = procedure.split(".")[-1].strip("[]")
        path = os.path.join(DATA, name + ".csv")
        with write_lock:
            fresh = not os.path.exists(path)
            with open(path, "a", newline="") as f:
                out = csv.writer(f)
                if fresh:
                    out.writerow(names)
                out.writerow(["NULL" if v is None else v for v in values])
        self.send_message(0x04, bytes([0x79]) + struct.pack("<i", 0) + done(0xFE))


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    port, LOGIN, PASSWORD, DATA = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
    os.makedirs(DATA, exist_ok=True)
    Server(("127.0.0.1", port), Handler).serve_forever()
