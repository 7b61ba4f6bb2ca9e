#!/usr/bin/env python3
"""Stand-in for the terminal device; it is not part of the program.

It speaks the device's framed protocol (cfg | length | command | data | CRC16, little-endian)
over TCP on 127.0.0.1 or over a pseudo-terminal, so GALMERIX Commander can be run and tested
without the device:
  - async channel: ping/pong, the debug-port question, debug messages about what it does;
  - remote control: a small screen of its own that keys edit, and an Ethernet status;
  - terminal channel: the file explorer's UCFE_* commands on two folders under --root
    (volume 0 "DataFlash" is ROOT/0, volume 1 "uSD" is ROOT/1).

    python3 stubs/device/device.py [--port 1234] [--root DIR] [--serial PATH]
"""
import argparse, os, select, shutil, socket, struct, sys, time, tty
from datetime import datetime

ENC = "cp1251"
# EChannel, EDirection, EID
ECR, TERMINAL, USER, ASYNC = 0, 1, 2, 3
OUT, IN = 0, 1
RESET, REQ, CAN, NEXT, ACKEND, ACKCONT, NACLOW, NACHIGH = 0x01, 0x1B, 0x18, 0x0C, 0x06, 0x1D, 0x15, 0x04
# ECommand
GET_VOLUMES, GET_VOLUME_INFO, GET_DIRECTORY_CONTENT, FILE_IO, FILE_LOCAL_COPY_OR_MOVE = 0xC000, 0xC001, 0xC002, 0xC003, 0xC004
CREATE_DIRECTORY, RENAME_OR_MOVE, REMOVE, CHANGE_TIMEDATE_ATTRS, FORMAT_DF_AND_RESET = 0xC005, 0xC006, 0xC007, 0xC008, 0xC0FF
SCREEN_FRAME, STATUS_FRAME, KEYBOARD_FRAME, SCREEN_REQUEST, STATUS_REQUEST = 0xB000, 0xB001, 0xB002, 0xB010, 0xB011
DBG_MESSAGE, DBG_FLUSH, DENY_DBGU, ECHO, PING, PONG = 0xF000, 0xF001, 0xFF00, 0xFFF0, 0xFFFE, 0xFFFF
UNKNOWN_CMD = 3  # ENacLow
# EFileResult
NO_FILE, NO_PATH, DENIED, EXIST, INVALID_DRIVE = 4, 5, 7, 8, 11
# EAttributes
AM_RDO, AM_HID, AM_WRO, AM_DIR, AM_ARC = 0x01, 0x02, 0x04, 0x10, 0x20
KEYS = ["ArrowLeft", "ArrowRight", "ArrowUp", "ArrowDown", "SoftLeft", "SoftRight", "Home", "End", "PageUp",
        "PageDown", "AltTab"] + [str(d) for d in range(10)] + ["Comma", "Backspace", "Clear", "Enter"]
PAGE_ENTRIES = 8  # directory entries per page
COPY_CHUNK = 4096  # bytes a local copy moves per progress poll


def crc16(data):
    crc = 0
    for b in data:
        crc ^= b
        t = (crc ^ (crc << 4)) & 0xFF
        crc = ((crc >> 8) ^ (t << 8) ^ (t << 3) ^ (t >> 4)) & 0xFFFF
    return crc


def frame(eid, channel, direction, command, data=b""):
    head = bytes([(eid & 0x1F) | (channel << 5) | (direction << 7)]) + struct.pack("<HH", len(data) + 2, command)
    return head + data + struct.pack("<H", crc16(head + data))


class FileError(Exception):
    """A file-system failure, answered with NACHIGH and one EFileResult byte."""


def timedate(ts):
    d = datetime.fromtimestamp(ts)
    return bytes([d.microsecond // 10000, d.second, d.minute, d.hour, d.day, d.month]) + struct.pack("<H", d.year)


def timestamp(td):
    cs, s, mi, h, d, mo = td[:6]
    return datetime(struct.unpack("<H", td[6:8])[0], mo, d, h, mi, s, cs * 10000).timestamp()


def string_at(data, offset):
    n = struct.unpack_from("<H", data, offset)[0]
    return data[offset + 2:offset + 2 + n].decode(ENC), offset + 2 + n


class Volumes:
    """The device's file system: volume N is the folder ROOT/N; names match ignoring case."""

    def __init__(self, root):
        self.root = root
        self.attrs = {}  # hidden, system and archive flags the host file system can't hold
        for v in ("0", "1"):
            os.makedirs(os.path.join(root, v), exist_ok=True)

    def path(self, device_path, must_exist=True):
        volume, _, rest = device_path.partition(":")
        if volume not in ("0", "1"):
            raise FileError(INVALID_DRIVE)
        path = os.path.join(self.root, volume)
        parts = [p for p in rest.split("\\") if p]
        for i, part in enumerate(parts):
            if not os.path.isdir(path):
                raise FileError(NO_PATH)
            match = [n for n in os.listdir(path) if n.lower() == part.lower()]
            if not match and (must_exist or i < len(parts) - 1):
                raise FileError(NO_FILE if i == len(parts) - 1 else NO_PATH)
            path = os.path.join(path, match[0] if match else part)
        return path

    def attributes(self, path):
        a = self.attrs.get(path.lower(), AM_ARC if os.path.isfile(path) else 0) & ~(AM_RDO | AM_DIR)
        if os.path.isdir(path):
            a |= AM_DIR
        if not os.stat(path).st_mode & 0o200:
            a |= AM_RDO
        return a

    def set_attributes(self, path, td, attrs):
        if td != bytes(8):
            t = timestamp(td)
            os.utime(path, (t, t))
        mode = os.stat(path).st_mode
        os.chmod(path, (mode & ~0o222) if attrs & AM_RDO else (mode | 0o200))
        self.attrs[path.lower()] = attrs & (AM_HID | AM_WRO | AM_ARC)

    def info(self, path):
        st = os.stat(path)
        name = os.path.basename(path).encode(ENC)
        size = 0 if os.path.isdir(path) else st.st_size
        return timedate(st.st_mtime) + struct.pack("<QHB", size, len(name), self.attributes(path)) + name

    def remove(self, path):
        if self.attributes(path) & AM_RDO:
            raise FileError(DENIED)
        if os.path.isdir(path):
            if os.listdir(path):
                raise FileError(DENIED)
            os.rmdir(path)
        else:
            os.remove(path)
        self.attrs.pop(path.lower(), None)


class Device:
    def __init__(self, volumes):
        self.fs = volumes
        self.typed, self.submitted, self.last_key = "", "", "-"
        self.screen_waiting = self.status_waiting = False

    # --- connection -----------------------------------------------------------------------
    def serve(self, read, write, local_ip):
        self.read, self.write, self.local_ip = read, write, local_ip
        self.buffer, self.sessions, self.asked_dbgu = b"", {}, False
        while True:
            chunk = self.read()
            if chunk is None:
                continue
            if not chunk:
                return
            self.buffer += chunk
            while self.take_frame():
                pass

    def take_frame(self):
        if len(self.buffer) < 3:
            return False
        length = struct.unpack_from("<H", self.buffer, 1)[0]
        if len(self.buffer) < 5 + length:
            return False
        body, self.buffer = self.buffer[:3 + length + 2], self.buffer[3 + length + 2:]
        if crc16(body[:-2]) != struct.unpack_from("<H", body, len(body) - 2)[0] or length < 2:
            print("device: bad frame dropped, input flushed", file=sys.stderr)
            self.buffer = b""
            return False
        cfg, command, data = body[0], struct.unpack_from("<H", body, 3)[0], body[5:-2]
        eid, channel = cfg & 0x1F, (cfg >> 5) & 3
        if not self.asked_dbgu:  # the client drops what comes before it has spoken
            self.asked_dbgu = True
            self.debug("client connected")
            self.send(REQ, ASYNC, IN, DENY_DBGU)
        if channel == ASYNC:
            self.on_async(command, data)
        elif channel == TERMINAL:
            self.on_terminal(eid, command, data)
        return True

    def send(self, eid, channel, direction, command, data=b""):
        self.write(frame(eid, channel, direction, command, data))

    def debug(self, text, task="device"):
        raw = text.encode(ENC, "replace")
        for i in range(0, len(raw), 32):  # the message travels in parts
            self.send(REQ, ASYNC, IN, DBG_MESSAGE, raw[i:i + 32])
        self.send(REQ, ASYNC, IN, DBG_FLUSH, task.encode(ENC))

    # --- async channel: ping, debug port, remote control ------------------------------------
    def on_async(self, command, data):
        if command == PING and len(data) == 4:
            self.send(REQ, ASYNC, IN, PONG, data)
        elif command == DENY_DBGU:
            print("device: DenyDBGUAlternativeFunction answered %s" % bool(data and data[0]), file=sys.stderr)
        elif command == SCREEN_REQUEST:
            if data[:1] == b"\x01":
                self.send_screen()
            else:
                self.screen_waiting = True
        elif command == STATUS_REQUEST:
            if data[:1] == b"\x01":
                self.send_status()
            else:
                self.status_waiting = True
        elif command == KEYBOARD_FRAME:
            for key in data:
                self.press(key)
            self.debug("keys: %s" % " ".join(KEYS[k] if k < len(KEYS) else bytes([k]).decode(ENC) for k in data))
            if self.screen_waiting:
                self.send_screen()

    def press(self, key):
        name = KEYS[key] if key < len(KEYS) else bytes([key]).decode(ENC)
        if key >= 32 or name.isdigit():
            self.typed = (self.typed + name)[-32:]
        elif name == "Comma":
            self.typed = (self.typed + ",")[-32:]
        elif name == "Backspace":
            self.typed = self.typed[:-1]
        elif name == "Clear":
            self.typed = ""
        elif name == "Enter":
            self.submitted, self.typed = self.typed, ""
        self.last_key = name

    def screen(self):
        """NORMAL resolution: 7 rows of 16 cells and a command line of 16; bit set = inverted."""
        rows = [" STAND-IN DEVICE", "", "Typed:", self.typed[:16], self.typed[16:], "Key: " + self.last_key,
                "Sent: " + self.submitted[:10]]
        cells = "".join(r[:16].ljust(16) for r in rows) + "Enter = submit".ljust(16)
        inverted = [0xFFFF, 0, 0, 0, 0, 0, 0, 0x000F]
        return cells.encode(ENC, "replace"), inverted

    def send_screen(self):
        cells, inverted = self.screen()
        out, i = bytearray([1]), 0
        while i < len(cells):
            n = 1
            while i + n < len(cells) and cells[i + n] == cells[i] and n < 256:
                n += 1
            if n >= 4 or cells[i] == 0:
                out += bytes([0, n & 0xFF, cells[i]])
            else:
                out += cells[i:i + n]
            i += n
        for bits in inverted:
            out += struct.pack("<H", bits)
        self.screen_waiting = False
        self.send(REQ, ASYNC, IN, SCREEN_FRAME, bytes(out))

    def send_status(self):
        ip = socket.inet_aton(self.local_ip) if self.local_ip else bytes(4)
        # provider Ethernet, availability Available, then the 6-byte provider block
        self.send(REQ, ASYNC, IN, STATUS_FRAME, bytes([4, 1, 1]) + ip + b"\x00")

    # --- terminal channel: the file explorer -----------------------------------------------
    def on_terminal(self, eid, command, data):
        handler = {GET_VOLUMES: self.get_volumes, GET_VOLUME_INFO: self.get_volume_info,
                   GET_DIRECTORY_CONTENT: self.directory_content, FILE_IO: self.file_io,
                   FILE_LOCAL_COPY_OR_MOVE: self.local_copy, CREATE_DIRECTORY: self.create_directory,
                   RENAME_OR_MOVE: self.rename, REMOVE: self.remove, CHANGE_TIMEDATE_ATTRS: self.change,
                   FORMAT_DF_AND_RESET: self.format}.get(command)
        if handler is None:
            self.send(NACLOW, TERMINAL, OUT, command, bytes([UNKNOWN_CMD]))
            return
        try:
            if eid == RESET:
                self.sessions.pop(command, None)
                reply = (ACKEND, b"")
            else:
                reply = handler(eid, data)
        except FileError as e:
            self.debug("%04X failed: %d" % (command, e.args[0]))
            self.send(NACHIGH, TERMINAL, OUT, command, bytes([e.args[0]]))
            return
        except OSError as e:
            self.debug("%04X failed: %s" % (command, e))
            self.send(NACHIGH, TERMINAL, OUT, command, bytes([DENIED]))
            return
        self.send(reply[0], TERMINAL, OUT, command, reply[1])

    def volume_record(self, volume):
        st = os.statvfs(os.path.join(self.fs.root, str(volume)))
        return struct.pack("<BQQ", volume, st.f_blocks * st.f_frsize, st.f_bavail * st.f_frsize)

    def get_volumes(self, eid, data):
        return ACKEND, bytes([2]) + self.volume_record(0) + self.volume_record(1)

    def get_volume_info(self, eid, data):
        if data[0] > 1:
            raise FileError(INVALID_DRIVE)
        return ACKEND, self.volume_record(data[0])

    def directory_content(self, eid, data):
        sid = data[:4]
        if eid == REQ:
            path = self.fs.path(string_at(data, 4)[0])
            if not os.path.isdir(path):
                raise FileError(NO_PATH)
            self.debug("list " + string_at(data, 4)[0])
            entries = sorted(os.path.join(path, n) for n in os.listdir(path))
            if not entries:
                return ACKEND, b""
            self.sessions[GET_DIRECTORY_CONTENT] = entries
            return ACKCONT, sid
        entries = self.sessions.get(GET_DIRECTORY_CONTENT, [])
        if eid == CAN:
            self.sessions.pop(GET_DIRECTORY_CONTENT, None)
            return ACKEND, sid
        page, rest = entries[:PAGE_ENTRIES], entries[PAGE_ENTRIES:]
        self.sessions[GET_DIRECTORY_CONTENT] = rest
        return (ACKCONT if rest else ACKEND), sid + bytes([len(page)]) + b"".join(self.fs.info(p) for p in page)

    def file_io(self, eid, data):
        sid = data[:4]
        if eid == REQ:
            writing = data[4] != 0
            td, attrs, offset = (data[5:13], data[13], 14) if writing else (None, None, 5)
            device_path = string_at(data, offset)[0]
            path = self.fs.path(device_path, must_exist=not writing)
            if os.path.isdir(path):
                raise FileError(DENIED)
            if writing:
                if os.path.exists(path) and self.fs.attributes(path) & AM_RDO:
                    raise FileError(DENIED)
                open(path, "wb").close()
            self.debug(("write " if writing else "read ") + device_path)
            self.sessions[FILE_IO] = (path, td, attrs)
            return ACKCONT, sid + self.fs.info(path)
        path, td, attrs = self.sessions[FILE_IO]
        if eid == CAN:
            del self.sessions[FILE_IO]
            if td is not None:
                self.fs.set_attributes(path, td, attrs)
            return ACKEND, sid + self.fs.info(path)
        seek, length = struct.unpack_from("<QH", data, 4)
        with open(path, "r+b" if td is not None else "rb") as f:
            f.seek(seek)
            if td is not None:
                f.write(data[14:14 + length])
                return ACKCONT, sid + struct.pack("<H", length)
            return ACKCONT, sid + f.read(length)

    def local_copy(self, eid, data):
        sid = data[:4]
        if eid == REQ:
            src_name, offset = string_at(data, 5)
            dst_name = string_at(data, offset)[0]
            src, dst = self.fs.path(src_name), self.fs.path(dst_name, must_exist=False)
            if os.path.isdir(src) or os.path.isdir(dst):
                raise FileError(DENIED)
            if os.path.exists(dst) and self.fs.attributes(dst) & AM_RDO:
                raise FileError(DENIED)
            open(dst, "wb").close()
            self.debug(("move " if data[4] else "copy ") + src_name + " -> " + dst_name)
            self.sessions[FILE_LOCAL_COPY_OR_MOVE] = [src, dst, data[4] != 0, 0]
            return ACKCONT, sid + struct.pack("<Q", os.path.getsize(src)) + self.fs.info(dst)
        session = self.sessions[FILE_LOCAL_COPY_OR_MOVE]
        src, dst, moving, done = session
        size = os.path.getsize(src)
        if eid == NEXT:
            with open(src, "rb") as fs, open(dst, "ab") as fd:
                fs.seek(done)
                chunk = fs.read(COPY_CHUNK)
                fd.write(chunk)
            session[3] = done + len(chunk)
            return ACKCONT, sid + struct.pack("<Q", size - session[3])
        del self.sessions[FILE_LOCAL_COPY_OR_MOVE]
        if data[4] or done < size:  # aborted: the partial copy goes
            os.remove(dst)
            return ACKEND, sid + b"\x00\x01"
        st = os.stat(src)
        self.fs.set_attributes(dst, timedate(st.st_mtime), self.fs.attributes(src))
        if moving:
            self.fs.remove(src)
        return ACKEND, sid + bytes([moving, 0]) + self.fs.info(dst)

    def create_directory(self, eid, data):
        name = string_at(data, 9)[0]
        path = self.fs.path(name, must_exist=False)
        if os.path.isfile(path):
            raise FileError(EXIST)
        os.makedirs(path, exist_ok=True)
        self.fs.set_attributes(path, data[:8], data[8])
        self.debug("mkdir " + name)
        return ACKEND, self.fs.info(path)

    def rename(self, eid, data):
        old_name, offset = string_at(data, 0)
        new_name = string_at(data, offset)[0]
        old, new = self.fs.path(old_name), self.fs.path(new_name, must_exist=False)
        if os.path.exists(new) and new.lower() != old.lower():
            raise FileError(EXIST)
        os.rename(old, new)
        if old.lower() in self.fs.attrs:
            self.fs.attrs[new.lower()] = self.fs.attrs.pop(old.lower())
        self.debug("rename " + old_name + " -> " + new_name)
        return ACKEND, self.fs.info(new)

    def remove(self, eid, data):
        name = string_at(data, 0)[0]
        self.fs.remove(self.fs.path(name))
        self.debug("remove " + name)
        return ACKEND, b""

    def change(self, eid, data):
        name = string_at(data, 9)[0]
        path = self.fs.path(name)
        self.fs.set_attributes(path, data[:8], data[8])
        self.debug("attributes " + name)
        return ACKEND, self.fs.info(path)

    def format(self, eid, data):
        volume = os.path.join(self.fs.root, "0")
        shutil.rmtree(volume, onerror=lambda f, p, e: (os.chmod(p, 0o700), f(p)))
        os.makedirs(volume)
        self.fs.attrs.clear()
        self.debug("DataFlash formatted")
        return ACKEND, b""


def serve_tcp(device, port):
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen(1)
    print("device: listening on 127.0.0.1:%d" % server.getsockname()[1], flush=True)
    while True:
        client, _ = server.accept()
        try:
            device.serve(lambda: client.recv(65536), client.sendall, client.getsockname()[0])
        except OSError:
            pass
        client.close()
        print("device: client disconnected", flush=True)


def serve_serial(device, link):
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print("device: serial line on %s" % link, flush=True)

    def read():
        if not select.select([master], [], [], 1)[0]:
            return None
        try:
            return os.read(master, 65536)
        except OSError:  # no one has the line open
            time.sleep(0.2)
            return None

    def write(data):
        while data:
            data = data[os.write(master, data):]

    device.serve(read, write, None)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the terminal device.")
    parser.add_argument("--port", type=int, default=1234)
    parser.add_argument("--root", default="device-root")
    parser.add_argument("--serial", metavar="PATH")
    args = parser.parse_args()
    device = Device(Volumes(os.path.abspath(args.root)))
    if args.serial:
        serve_serial(device, args.serial)
    else:
        serve_tcp(device, args.port)


if __name__ == "__main__":
    main()
