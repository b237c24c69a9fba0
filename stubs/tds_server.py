#!/usr/bin/env python3
"""Stand-in for SQL Server, for DataAccess's tests: no SQL Server can be had on this machine.

A TDS 7.4 listener that runs what it receives on SQLite, in one database file shared by its
connections. It answers PRELOGIN (no encryption), LOGIN7, SQL batches, RPC sp_executesql with
parameters, and BEGIN/COMMIT/ROLLBACK transaction requests. It maps the bits of T-SQL that
DataAccess uses and SQLite lacks: GETDATE(), "select top N", and the catalog tables sysobjects
(id, name) and syscolumns (id, name, length), rebuilt after each CREATE/DROP/ALTER TABLE.

    python3 stubs/tds_server.py --port 14330 --db /tmp/backend.sqlite3
"""
import argparse
import datetime
import re
import socketserver
import sqlite3
import struct

EPOCH = datetime.datetime(1900, 1, 1)
COLLATION = b"\x09\x04\xd0\x00\x34"
PACKET_SIZE = 4096
DATETIME_TEXT = re.compile(r"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(\.\d+)?$")


class Typed:
    """A value read from a column whose declared type says how to send it."""
    def __init__(self, sqltype, value):
        self.sqltype, self.value = sqltype, value


def plain(value):
    return value.value if isinstance(value, Typed) else value


def declared(sqltype, parse):
    def convert(raw):
        try:
            return Typed(sqltype, parse(raw))
        except ValueError:
            return raw.decode("utf-8", "replace")
    return convert


for names, sqltype, parse in (
        ("smallint tinyint", "smallint", int), ("int integer", "int", int), ("bigint", "bigint", int),
        ("bit", "bit", int), ("float real decimal numeric money", "float", float),
        ("datetime smalldatetime date datetime2", "datetime",
         lambda raw: datetime.datetime.fromisoformat(raw.decode())),
        ("nvarchar varchar nchar char ntext text", "nvarchar", lambda raw: raw.decode("utf-8")),
        ("varbinary binary image", "varbinary", bytes)):
    for name in names.split():
        sqlite3.register_converter(name, declared(sqltype, parse))


def getdate():
    return datetime.datetime.now().isoformat(" ", "milliseconds")


def column_length(decltype):
    """Length in bytes, as SQL Server's syscolumns gives it."""
    m = re.match(r"\s*(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*\d+\s*)?\))?", decltype or "")
    name, size = (m.group(1).lower(), m.group(2)) if m else ("", None)
    if size is not None:
        chars = -1 if size.lower() == "max" else int(size)
        return chars * 2 if name in ("nvarchar", "nchar") and chars > 0 else chars
    return {"tinyint": 1, "smallint": 2, "int": 4, "integer": 4, "bigint": 8, "bit": 1, "real": 4,
            "float": 8, "money": 8, "datetime": 8, "date": 3, "uniqueidentifier": 16,
            "nvarchar": 2, "nchar": 2, "varchar": 1, "char": 1}.get(name, 16)


def translate(sql):
    """T-SQL that SQLite lacks: "select top N ..." becomes "select ... limit N"."""
    m = re.match(r"(\s*select\s+(?:distinct\s+)?)top\s*\(?\s*(\d+)\s*\)?\s+", sql, re.I)
    if m:
        sql = m.group(1) + sql[m.end():].rstrip().rstrip(";") + " limit " + m.group(2)
    return sql


def split_statements(sql):
    statements, current = [], ""
    for part in sql.split(";"):
        current += part + ";"
        if sqlite3.complete_statement(current):
            statements.append(current)
            current = ""
    if current.strip(" \t\r\n;"):
        statements.append(current)
    return [s for s in statements if s.strip(" \t\r\n;")]


def refresh_catalog(db):
    """Rebuilds sysobjects and syscolumns from SQLite's own catalog."""
    db.execute("create table if not exists sysobjects (id int, name nvarchar(128))")
    db.execute("create table if not exists syscolumns (id int, name nvarchar(128), length smallint)")
    db.execute("delete from sysobjects")
    db.execute("delete from syscolumns")
    tables = db.execute("select name from sqlite_master where type = 'table' and name not like 'sqlite%'").fetchall()
    for number, (table,) in enumerate(tables, 1):
        db.execute("insert into sysobjects (id, name) values (?, ?)", (number, plain(table)))
        for name, decltype in db.execute("select name, type from pragma_table_info(?)", (plain(table),)).fetchall():
            db.execute("insert into syscolumns (id, name, length) values (?, ?, ?)",
                       (number, plain(name), column_length(plain(decltype))))


# ---- writing tokens ----

def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b"\xe3" + struct.pack("<H", len(body)) + body


def done(token, status, rowcount=None, command=0xC1):
    """command 0xC1 is SELECT; the client counts affected rows only for other commands (0xC3 INSERT)."""
    if rowcount is not None:
        status |= 0x10
    return bytes([token]) + struct.pack("<HHQ", status, command, rowcount or 0)


def error_token(message):
    body = struct.pack("<iBB", 50000, 1, 16) + us_varchar(message) + b_varchar("stub") + b_varchar("") + struct.pack("<i", 1)
    return b"\xaa" + struct.pack("<H", len(body)) + body


def column_type(values):
    for v in values:
        if isinstance(v, Typed):
            return v.sqltype
    present = [v for v in values if v is not None]
    if present and all(isinstance(v, int) for v in present):
        return "int" if all(-2 ** 31 <= v < 2 ** 31 for v in present) else "bigint"
    if present and all(isinstance(v, (int, float)) for v in present):
        return "float"
    if present and all(isinstance(v, bytes) for v in present):
        return "varbinary"
    if present and all(isinstance(v, str) and DATETIME_TEXT.match(v) for v in present):
        return "datetime"
    return "nvarchar"


def type_info(sqltype, values):
    fixed = {"smallint": (0x26, 2), "int": (0x26, 4), "bigint": (0x26, 8), "bit": (0x68, 1),
             "float": (0x6D, 8), "datetime": (0x6F, 8)}
    if sqltype in fixed:
        return bytes(fixed[sqltype])
    longest = max([len(encode_text(v)) for v in values if v is not None] or [0])
    size = 0xFFFF if longest > 8000 else 8000
    if sqltype == "varbinary":
        return b"\xa5" + struct.pack("<H", size)
    return b"\xe7" + struct.pack("<H", size) + COLLATION


def encode_text(value):
    if isinstance(value, bytes):
        return value
    if isinstance(value, datetime.datetime):
        value = value.isoformat(" ", "milliseconds")
    return str(value).encode("utf-16-le")


def encode_value(sqltype, info, value):
    if value is None:
        if sqltype in ("nvarchar", "varbinary"):
            return b"\xff" * 8 if info[1:3] == b"\xff\xff" else b"\xff\xff"
        return b"\x00"
    if sqltype in ("nvarchar", "varbinary"):
        data = encode_text(value)
        if info[1:3] == b"\xff\xff":
            return struct.pack("<QI", len(data), len(data)) + data + b"\x00" * 4 if data else b"\x00" * 12
        return struct.pack("<H", len(data)) + data
    if sqltype == "float":
        return b"\x08" + struct.pack("<d", float(value))
    if sqltype == "datetime":
        if isinstance(value, str):
            value = datetime.datetime.fromisoformat(value)
        delta = value - EPOCH
        ticks = round((delta.seconds * 1000 + delta.microseconds / 1000) * 3 / 10)
        return b"\x08" + struct.pack("<iI", delta.days, ticks)
    size = info[1]
    return bytes([size]) + int(value).to_bytes(size, "little", signed=True)


def encode_result(names, typed_rows):
    columns = []
    for i, name in enumerate(names):
        values = [row[i] for row in typed_rows]
        sqltype = column_type(values)
        columns.append((sqltype, type_info(sqltype, [plain(v) for v in values])))
    out = b"\x81" + struct.pack("<H", len(names))
    for (sqltype, info), name in zip(columns, names):
        out += struct.pack("<IH", 0, 0x01) + info + b_varchar(name or "")
    for row in typed_rows:
        out += b"\xd1"
        for (sqltype, info), v in zip(columns, row):
            out += encode_value(sqltype, info, plain(v))
    return out


# ---- reading RPC parameters ----

class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def plp(self):
        total = self.unpack("<Q")
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        data = b""
        while True:
            size = self.unpack("<I")
            if size == 0:
                return data
            data += self.take(size)


def read_param(r):
    name = r.take(r.unpack("<B") * 2).decode("utf-16-le")
    r.take(1)  # status flags
    kind = r.unpack("<B")
    if kind in (0x26, 0x68, 0x6D, 0x6E, 0x6F, 0x24):  # intn, bitn, fltn, moneyn, datetimen, guid
        r.take(1)
        data = r.take(r.unpack("<B"))
        if not data:
            return name, None
        if kind in (0x26, 0x68):
            return name, int.from_bytes(data, "little", signed=True)
        if kind == 0x6D:
            return name, struct.unpack("<f" if len(data) == 4 else "<d", data)[0]
        if kind == 0x6E:
            return name, (struct.unpack("<i", data)[0] if len(data) == 4 else
                          struct.unpack("<q", data[4:] + data[:4])[0]) / 10000
        if kind == 0x24:
            return name, data.hex()
        days, ticks = struct.unpack("<iI", data) if len(data) == 8 else struct.unpack("<HH", data)
        value = EPOCH + datetime.timedelta(days=days, milliseconds=ticks * 10 / 3 if len(data) == 8 else ticks * 60000)
        return name, value.isoformat(" ", "milliseconds")
    if kind in (0x6A, 0x6C):  # decimaln, numericn
        r.take(2)
        scale = r.unpack("<B")
        data = r.take(r.unpack("<B"))
        if not data:
            return name, None
        value = int.from_bytes(data[1:], "little") / 10 ** scale
        return name, value if data[0] else -value
    if kind in (0xE7, 0xA7, 0xEF, 0xAF, 0xA5, 0xAD):  # n/var/char, var/binary
        size = r.unpack("<H")
        if kind not in (0xA5, 0xAD):
            r.take(5)
        if size == 0xFFFF:
            data = r.plp()
        else:
            length = r.unpack("<H")
            data = None if length == 0xFFFF else r.take(length)
        if data is None or kind in (0xA5, 0xAD):
            return name, data
        return name, data.decode("utf-16-le" if kind in (0xE7, 0xEF) else "cp1252")
    raise ValueError("parameter type 0x%02X is not supported by the stand-in" % kind)


# ---- the connection ----

class Connection(socketserver.BaseRequestHandler):
    def setup(self):
        self.db = sqlite3.connect(self.server.db_path, timeout=30, isolation_level=None,
                                  detect_types=sqlite3.PARSE_DECLTYPES)
        self.db.create_function("GETDATE", 0, getdate)
        self.transaction = 0

    def finish(self):
        self.db.close()

    def read_message(self):
        kind, data, reset = None, b"", False
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None, False
            kind, status, length = struct.unpack(">BBH", header[:4])
            reset = reset or bool(status & 0x08)
            data += self.recv_exact(length - 8)
            if status & 0x01:
                return kind, data, reset

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        size = PACKET_SIZE - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for number, chunk in enumerate(chunks, 1):
            status = 0x01 if number == len(chunks) else 0x00
            self.request.sendall(struct.pack(">BBHHBB", 0x04, status, len(chunk) + 8, 0, number % 256, 0) + chunk)

    def handle(self):
        while True:
            kind, data, reset = self.read_message()
            if kind is None:
                return
            if reset and self.db.in_transaction:
                self.db.execute("rollback")
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                self.send(self.login(data))
            elif kind == 0x01:
                self.send(self.batch(data))
            elif kind == 0x03:
                self.send(self.rpc(data))
            elif kind == 0x0E:
                self.send(self.transaction_request(data))
            elif kind == 0x06:
                self.send(done(0xFD, 0x20))

    def prelogin(self):
        options = [(0x00, bytes([11, 0]) + struct.pack(">HH", 0, 0)), (0x01, b"\x02"), (0x02, b"\x00"),
                   (0x03, b""), (0x04, b"\x00")]
        offset = len(options) * 5 + 1
        head, body = b"", b""
        for token, value in options:
            head += struct.pack(">BHH", token, offset + len(body), len(value))
            body += value
        return head + b"\xff" + body

    def login(self, data):
        offset, length = struct.unpack("<HH", data[68:72])
        database = data[offset:offset + length * 2].decode("utf-16-le") or "master"
        ack = struct.pack("<B", 1) + b"\x74\x00\x00\x04" + b_varchar("Microsoft SQL Server") + bytes([11, 0, 0, 0])
        return (envchange(1, b_varchar(database), b_varchar("master"))
                + envchange(7, bytes([5]) + COLLATION, b"\x00")
                + b"\xad" + struct.pack("<H", len(ack)) + ack
                + envchange(4, b_varchar(str(PACKET_SIZE)), b_varchar(str(PACKET_SIZE)))
                + done(0xFD, 0x00))

    @staticmethod
    def skip_headers(data):
        return struct.unpack("<I", data[:4])[0] if len(data) >= 4 else 0

    def batch(self, data):
        sql = data[self.skip_headers(data):].decode("utf-16-le")
        out, ok = self.run(sql, {}, 0xFD)
        return out + done(0xFD, 0x00 if ok else 0x02)

    def rpc(self, data):
        r = Reader(data, self.skip_headers(data))
        name_length = r.unpack("<H")
        proc = r.unpack("<H") if name_length == 0xFFFF else r.take(name_length * 2).decode("utf-16-le")
        r.take(2)  # option flags
        if proc not in (10, "sp_executesql"):
            return error_token("only sp_executesql is supported by the stand-in") + done(0xFE, 0x02)
        params = []
        while r.pos < len(data):
            params.append(read_param(r))
        sql = params[0][1]
        values = {name.lstrip("@"): value for name, value in params[2:]}
        out, ok = self.run(sql, values, 0xFF)
        if not ok:
            return out + done(0xFE, 0x02)
        return out + b"\x79" + struct.pack("<i", 0) + done(0xFE, 0x00)

    def run(self, sql, values, done_token):
        out = b""
        try:
            for statement in split_statements(sql):
                cursor = self.db.execute(translate(statement), values)
                if cursor.description is not None:
                    rows = cursor.fetchall()
                    out += encode_result([d[0] for d in cursor.description], rows) + done(done_token, 0x01, len(rows))
                elif re.search(r"\b(create|drop|alter)\s+table\b", statement, re.I):
                    refresh_catalog(self.db)
                    out += done(done_token, 0x01)
                else:
                    out += done(done_token, 0x01, cursor.rowcount, 0xC3)
        except (sqlite3.Error, ValueError, OverflowError) as e:
            return out + error_token(str(e)), False
        return out, True

    def transaction_request(self, data):
        request = struct.unpack("<H", data[self.skip_headers(data):][:2])[0]
        try:
            if request == 5:
                self.db.execute("begin")
                self.transaction += 1
                descriptor = bytes([8]) + struct.pack("<Q", self.transaction)
                return envchange(8, descriptor, b"\x00") + done(0xFD, 0x00)
            descriptor = bytes([8]) + struct.pack("<Q", self.transaction)
            if request == 7:
                self.db.execute("commit")
                return envchange(9, b"\x00", descriptor) + done(0xFD, 0x00)
            if request == 8:
                self.db.execute("rollback")
                return envchange(10, b"\x00", descriptor) + done(0xFD, 0x00)
        except sqlite3.Error as e:
            return error_token(str(e)) + done(0xFD, 0x02)
        return error_token("transaction request %d is not supported by the stand-in" % request) + done(0xFD, 0x02)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=14330)
    parser.add_argument("--db", required=True, help="the SQLite database file")
    args = parser.parse_args()
    server = Server((args.host, args.port), Connection)
    server.db_path = args.db
    with sqlite3.connect(args.db, isolation_level=None) as db:
        refresh_catalog(db)
    print("TDS stand-in on %s:%d, database %s" % (args.host, args.port, args.db), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
