#!/usr/bin/env python3
"""Stand-in for the data logger's USB HID side, reached through the HID device of stubs/win32 (its
setting hid=VID,PID,127.0.0.1:PORT) over loopback TCP, every report 65 bytes both ways with the
report id in byte 0. It wraps the device core of logger.py (class Logger) in one of two report
framings, chosen by the settings key "hid" (or --framing):

  bridge  the PIC HID bridge in front of a serial logger. Output report: [1] bytes to write,
          [2] bytes wanted back, [3..] the bytes. The bytes go to the logger's serial line; the
          reply bytes it asked for come back in input reports [1] count, [2..] data (at most 63
          each). Bytes the logger sends on its own (timing edges) come as they arrive. Commands
          led by '?' are the Vision unit's own: folder tree ? R D; file list ? R L < path > *;
          file ? R F del < name > * sent one report per ? R acknowledgement, ? C cancels; HID
          timing ? A G frame (reply 'S', edges collected until polled with ? R, ? C stops); HID
          stream ? A W mask tbHi tbLo (4 readings low byte first per interval, S T O P ends).
          Folders and files come from the folder named by the settings key "files".
  hid2    reports carry the frame itself in [1..64]; replies and the end-of-log SACK come as
          fragments [1..2] data left including this fragment (big-endian), [3] length (at most
          60), [4..] data; timing edges as [1] count, [2..] data.

Run: python3 hid.py [--config FILE] [--port N] [--framing bridge|hid2] [--files DIR] [--model N]
It prints "hid 127.0.0.1:PORT" (port 0 picks a free one).
"""
import argparse, json, os, socket, socketserver, shutil, struct, sys, threading

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
from logger import Logger, Session, FrameSplitter, recv_exact, time_base_seconds  # noqa: E402

REPORT = 65


class HidLink:
    """One open of the HID device: 65-byte reports in and out."""
    def __init__(self, core, sock, files):
        self.core, self.sock, self.files = core, sock, files
        self.out_lock = threading.Lock()

    def report(self, payload):
        r = bytes([0]) + bytes(payload)
        with self.out_lock:
            self.sock.sendall(r[:REPORT].ljust(REPORT, b'\0'))

    def run(self):
        try:
            while True:
                self.feed(recv_exact(self.sock, REPORT))
        except (EOFError, OSError):
            pass
        self.close()

    def close(self):
        self.sess.alive = False


class Hid2Link(HidLink):
    def __init__(self, core, sock, files):
        super().__init__(core, sock, files)
        self.sess = Session('hid2', self.device_msg)

    def device_msg(self, msg):
        """A message the logger sends on its own: timing edges come as [1] count, [2..] data."""
        if self.core.timing:
            self.report(bytes([len(msg)]) + msg)
        else:
            self.send_reply(msg)

    def send_reply(self, msg):
        left = len(msg)
        for i in range(0, max(len(msg), 1), 60):
            part = msg[i:i + 60]
            self.report(struct.pack('>HB', left, len(part)) + part)
            left -= len(part)

    def feed(self, r):
        frame = r[1:24] if self.core.expect_setup is self.sess else r[1:9]
        for reply in self.core.handle(self.sess, frame):
            self.send_reply(reply)


class BridgeLink(HidLink):
    def __init__(self, core, sock, files):
        super().__init__(core, sock, files)
        self.sess = Session('bridge', self.device_msg)
        self.splitter = FrameSplitter(core, self.sess)
        self.replies = bytearray()        # reply bytes on the serial line, not yet asked for
        self.edges, self.vision_timing = bytearray(), False
        self.path, self.path_for = b'', None
        self.transfer, self.stream_stop = None, None
        self.lock = threading.Lock()

    def send_data(self, data):
        for i in range(0, len(data), 63):
            self.report(bytes([len(data[i:i + 63])]) + data[i:i + 63])

    def device_msg(self, msg):
        """A message the logger sends on its own: edges wait for ? R in Vision timing."""
        with self.lock:
            if self.vision_timing:
                self.edges += msg
                return
        self.send_data(msg)

    def feed(self, r):
        nw, nr, data = r[1], r[2], r[3:3 + min(r[1], 62)]
        with self.lock:
            if self.path_for is not None:
                if data != b'>*':
                    self.path += data
                    return
                self.vision_request()
                return
            if data[:1] == b'?' or data == b'STOP':
                self.vision(data, nr)
                return
        if nw:
            self.replies.clear()  # a new command: reply bytes never asked for are dropped
            for f in self.splitter.feed(data):
                for reply in self.core.handle(self.sess, f):
                    self.replies += reply
        self.answer(nr)

    def answer(self, nr):
        n = min(nr, len(self.replies))
        out = bytes(self.replies[:n])
        del self.replies[:n]
        if out:
            self.send_data(out)

    # ---- Vision commands (called with self.lock held) -------------------------------------------
    def vision(self, data, nr):
        if data == b'?RD':
            dirs = []
            for top, subs, _ in os.walk(self.files or os.devnull):
                rel = os.path.relpath(top, self.files)
                dirs += [s if rel == '.' else os.path.join(rel, s) for s in subs]
            self.send_items(sorted(d.replace(os.sep, '\\') for d in dirs))
        elif data == b'?RL<' or data[:3] == b'?RF' and len(data) == 5:
            self.path_for, self.path = data, b''
        elif data == b'?R' and self.transfer is not None:
            self.next_chunk()
        elif data == b'?R' and self.vision_timing:
            n = min(len(self.edges) // 5, 12) * 5
            self.report(bytes([n]) + bytes(self.edges[:n]))
            del self.edges[:n]
        elif data == b'?C':
            self.transfer = None
            if self.vision_timing:
                self.vision_timing = False
                self.core.handle(self.sess, b'AQ\0\0\0\0\0' + bytes([ord('A') + ord('Q')]))
        elif data[:3] == b'?AG' and len(data) == 9:
            self.edges.clear()
            self.vision_timing = True
            self.replies = bytearray(b''.join(self.core.handle(self.sess, data[1:])))
            self.answer(nr)
        elif data[:3] == b'?AW' and len(data) == 8:
            self.start_stream(data[3], time_base_seconds(data[4] << 8 | data[5]))
        elif data == b'STOP' and self.stream_stop:
            self.stream_stop.set()

    def local(self, path):
        """A folder or file under the files folder from a logger path ('\\' or '/' separated)."""
        rel = os.path.normpath(path.decode('latin-1').replace('\\', '/').lstrip('/') or '.')
        return None if not self.files or rel.startswith('..') else os.path.join(self.files, rel)

    def send_items(self, items):
        self.send_data(('?' + ''.join('<%s>' % s for s in items) + '*').encode('latin-1', 'replace'))

    def vision_request(self):
        cmd, p = self.path_for, self.local(self.path)
        self.path_for = None
        if cmd == b'?RL<':
            self.send_items(sorted(f for f in os.listdir(p) if os.path.isfile(os.path.join(p, f))) if p and os.path.isdir(p) else [])
            return
        lines = []
        if p and os.path.isfile(p):
            with open(p, encoding='latin-1') as f:
                lines = f.read().splitlines()
        data = ('?' + ''.join('<%s>' % s for s in lines) + '*').encode('latin-1')
        self.transfer = [data[i:i + 63] for i in range(0, len(data), 63)]
        self.transfer_file = p if cmd[3] == 1 and lines else None
        self.next_chunk()

    def next_chunk(self):
        chunk = self.transfer.pop(0)
        self.report(bytes([len(chunk)]) + chunk)
        if not self.transfer:
            self.transfer = None
            if self.transfer_file:  # "delete" moves the sent file to the Deleted folder
                os.makedirs(os.path.join(self.files, 'Deleted'), exist_ok=True)
                shutil.move(self.transfer_file, os.path.join(self.files, 'Deleted', os.path.basename(self.transfer_file)))

    def start_stream(self, mask, iv):
        if self.stream_stop:
            self.stream_stop.set()
        stop = self.stream_stop = threading.Event()

        def run():
            while not stop.wait(max(iv, 0.005)) and self.sess.alive:
                vals = self.core.raw_all()[:4]
                self.report(bytes([8]) + b''.join(struct.pack('<H', v if mask >> i & 1 else 0) for i, v in enumerate(vals)))
        threading.Thread(target=run, daemon=True).start()

    def close(self):
        super().close()
        if self.stream_stop:
            self.stream_stop.set()


def serve(core, port, framing, files):
    link_class = Hid2Link if framing == 'hid2' else BridgeLink

    class Handler(socketserver.BaseRequestHandler):
        def handle(self):
            self.request.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
            link_class(core, self.request, files).run()

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    srv = socketserver.ThreadingTCPServer(('127.0.0.1', port), Handler)
    srv.daemon_threads = True
    threading.Thread(target=srv.serve_forever, daemon=True).start()
    print('hid 127.0.0.1:%d' % srv.server_address[1], flush=True)
    return srv


def main():
    ap = argparse.ArgumentParser(description='Data logger USB HID stand-in')
    ap.add_argument('--config', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'logger.json'))
    ap.add_argument('--port', type=int, help='HID report TCP port, 0 = any free port')
    ap.add_argument('--framing', choices=('bridge', 'hid2'))
    ap.add_argument('--files', help='folder served to Vision file retrieval')
    ap.add_argument('--model', type=int, help='model byte, e.g. 22 (Vision) on the bridge, 28 (VLog4 USB) on HID2')
    a = ap.parse_args()
    with open(a.config) as f:
        cfg = json.load(f)
    cfg['model'] = cfg.get('model') if a.model is None else a.model
    files = a.files or cfg.get('files')
    if files:
        files = os.path.join(os.path.dirname(os.path.abspath(a.config)), files)
    serve(Logger(cfg), cfg.get('hid_port', 5012) if a.port is None else a.port, a.framing or cfg.get('hid', 'bridge'), files)
    try:
        threading.Event().wait()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
