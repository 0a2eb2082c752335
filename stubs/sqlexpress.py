# Stand-in for SQL Server Express (instance SQLEXPRESS) on this machine: it answers the SQL Browser on
# UDP 1434 and TDS on TCP 1433 and runs each SQL batch in SQLite. Each NAME.db file in the folder named by
# SQLEXPRESS_DATA is the database NAME. The sign-in's Kerberos ticket is taken as it is.
import os, re, socket, sqlite3, struct, threading

DATA = os.environ['SQLEXPRESS_DATA']
HOST = socket.gethostname()


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def done(status, count=0):
    return b'\xfd' + struct.pack('<HHQ', status, 0, count)


def browser():
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind(('', 1434))
    text = ('ServerName;%s;InstanceName;SQLEXPRESS;IsClustered;No;Version;15.0.2000.5;tcp;1433;;' % HOST).encode('ascii')
    while True:
        request, address = udp.recvfrom(1024)
        if request[:1] == b'\x04':
            udp.sendto(b'\x05' + struct.pack('<H', len(text)) + text, address)


def receive(conn):
    message = b''
    while True:
        header = conn.recv(8, socket.MSG_WAITALL)
        if len(header) < 8:
            return None, None
        kind, status, length = struct.unpack('>BBH', header[:4])
        message += conn.recv(length - 8, socket.MSG_WAITALL)
        if status & 1:
            return kind, message


def run(sql):
    sql = re.sub(r'\.\[dbo\]', '', re.sub(r'SET (IDENTITY_INSERT|XACT_ABORT) [^;]*;', '', sql))
    db = sqlite3.connect(':memory:', isolation_level=None)
    db.execute("ATTACH ':memory:' AS sys")
    db.execute('CREATE TABLE sys.databases(name)')
    for name in sorted(file[:-3] for file in os.listdir(DATA) if file.endswith('.db')):
        db.execute('ATTACH ? AS [%s]' % name, (os.path.join(DATA, name + '.db'),))
        db.execute('INSERT INTO sys.databases VALUES (?)', (name,))
    base = db.total_changes
    try:
        cursor = db.execute(sql)
    except sqlite3.ProgrammingError:
        with db:
            cursor = db.executescript(sql)
    if not cursor.description:
        return done(0x10, db.total_changes - base)
    reply = b'\x81' + struct.pack('<H', len(cursor.description))
    for column in cursor.description:
        reply += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + b'\x09\x04\xd0\x00\x34' + b_varchar(column[0])
    rows = cursor.fetchall()
    for row in rows:
        reply += b'\xd1'
        for value in row:
            text = None if value is None else str(value).encode('utf-16-le')
            reply += b'\xff\xff' if text is None else struct.pack('<H', len(text)) + text
    return reply + done(0x10, len(rows))


def error(message):
    body = (struct.pack('<iBBH', 50000, 1, 16, len(message)) + message.encode('utf-16-le')
            + b_varchar(HOST) + b_varchar('') + struct.pack('<i', 1))
    return b'\xaa' + struct.pack('<H', len(body)) + body + done(0x02)


def serve(conn):
    with conn:
        while True:
            kind, message = receive(conn)
            if kind == 0x12:
                reply = bytes.fromhex('00000B000601001100 01FF0F0007D0000002')
            elif kind == 0x10:
                body = b'\x01\x74\x00\x00\x04' + b_varchar('SQLEXPRESS') + b'\x0f\x00\x07\xd0'
                reply = b'\xad' + struct.pack('<H', len(body)) + body + done(0)
            elif kind == 0x01:
                try:
                    reply = run(message[struct.unpack('<I', message[:4])[0]:].decode('utf-16-le'))
                except sqlite3.Error as e:
                    reply = error(str(e))
            else:
                return
            conn.sendall(struct.pack('>BBHHBB', 0x04, 0x01, len(reply) + 8, 0, 1, 0) + reply)


threading.Thread(target=browser, daemon=True).start()
tcp = socket.socket()
tcp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
tcp.bind(('', 1433))
tcp.listen()
print('listening', flush=True)
while True:
    threading.Thread(target=serve, args=(tcp.accept()[0],), daemon=True).start()
