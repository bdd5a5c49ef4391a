#!/usr/bin/env python3
"""Stand-in for the Sense and Control datahub: the instrument that InterfaceSenseAndControl
drives over a serial line. Here the line is a loopback TCP connection (stubs/win32 carries a
COM port's bytes to it). Python 3 standard library only.

The device answers the probe (FF -> 56) and version (05 -> 04), keeps the clock it is sent
(15 00 h m s month day yy dow), reports the sensor ids of its four inputs (C7) and their
readings (D7 C8, then EF: four big-endian words, 10-bit value in the top bits), and has a 64 KB
memory read with 81 FE 27 EH EL SH SL and written with 80 FE 27 EH EL SH SL + data (end
address first, high byte first). C0 C0 00 runs the program at C000; 80 C0 00 EH EL SH SL + data
downloads a program and runs it at once. Programs are told apart by their first line
("remote log" or "timer", as in remote.dlp and timer.dlp beside this file):
  remote log  logs the inputs as the block at 0650 sets up (end pointer 0651, mode 0654, trigger
              0655-0657, period 0658 ms or 0672-0674 h:m:s, write pointer 065C, channel bases
              0660, start time 0669) and writes the sensor ids back to 0678. 8-bit layout: one
              byte (reading/4) per sample at base+index. With --tenbit it keeps the 10-bit layout
              instead: flag 065E set, period 3800, count 3804, start time 3807, ids 380D, bases
              3815, one little-endian word (reading*64) per sample.
  timer       sends a 5-byte packet per edge on input A (status, 32-bit big-endian ticks of
              99.826 us) until 00 arrives.

Usage: sac.py [--port N] [--sensors 12,0,0,0] [--raw 512,0,0,0] [--slope 0,0,0,0]
              [--edge-ms 100] [--tenbit]
--raw and --slope give each input's reading (0..1023) and its change per second (reflected at
the ends). Prints "PORT <n>" when listening (--port 0 picks a free port).
"""
import argparse, datetime, socket, struct, sys, threading, time

TICK = 99.826e-6


class Device:
    def __init__(self, a):
        self.ids = a.sensors
        self.raw, self.slope = a.raw, a.slope
        self.tenbit, self.edge_s = a.tenbit, a.edge_ms / 1000.0
        self.mem = bytearray(65536)
        self.t_start = time.monotonic()
        self.clock = (datetime.datetime(2001, 1, 1), self.t_start)   # (clock value, when set)
        self.log = None
        self.lock = threading.Lock()

    def reading(self, ch, t):
        v = self.raw[ch] + self.slope[ch] * (t - self.t_start)
        v %= 2046
        return int(v if v <= 1023 else 2046 - v)

    def now(self, t=None):
        return self.clock[0] + datetime.timedelta(seconds=(t or time.monotonic()) - self.clock[1])

    def program(self):
        return bytes(self.mem[0xC000:0xC040]).split(b'\n')[0].strip().lower()

    # --- the remote log program ---
    def start_log(self):
        m = self.mem
        le16 = lambda a: m[a] | m[a + 1] << 8
        if m[0x654] & 1:
            interval = m[0x672] * 3600 + m[0x673] * 60 + m[0x674]
        else:
            interval = struct.unpack_from('<I', m, 0x658)[0] / 1000.0
        count = le16(0x651) - 0x800
        self.log = dict(interval=max(interval, 0.001), max=count if 0 < count <= 1024 else 1024,
                        bases=[le16(0x660 + 2 * c) for c in range(4)], done=0, t0=None,
                        run=time.monotonic(), trig=m[0x655], chan=m[0x656] & 3,
                        level=m[0x657], higher=m[0x653])
        if self.log['trig'] == 1:       # time trigger: h m s at 066A-066C, today
            now = self.now()
            at = now.replace(hour=m[0x66A] % 24, minute=m[0x66B] % 60, second=m[0x66C] % 60, microsecond=0)
            if at < now:
                at += datetime.timedelta(days=1)
            self.log['t0'] = time.monotonic() + (at - now).total_seconds()
        elif self.log['trig'] != 3:     # none or Enter: start now
            self.log['t0'] = self.log['run']
        for c in range(4):
            m[0x678 + c], m[0x67C + c] = self.ids[c] & 0xFF, self.ids[c] >> 8
        if self.tenbit:
            m[0x65E] = 1
            struct.pack_into('<I', m, 0x3800, int(round(self.log['interval'] * 1000)))
            m[0x380D:0x3815] = m[0x678:0x680]
            self.log['bases'] = [0x4000 + 0x800 * c for c in range(4)]
            for c in range(4):
                struct.pack_into('<H', m, 0x3815 + 2 * c, self.log['bases'][c])
        self.advance()

    def advance(self):
        lg, m, now = self.log, self.mem, time.monotonic()
        if not lg:
            return
        if lg['t0'] is None:            # analogue trigger, tested at each sample instant
            k = 0
            while lg['run'] + k * lg['interval'] <= now:
                t = lg['run'] + k * lg['interval']
                r = self.reading(lg['chan'], t) // 4
                if (r > lg['level']) if lg['higher'] else (r < lg['level']):
                    lg['t0'] = t
                    break
                k += 1
            if lg['t0'] is None:
                return
        if lg['done'] == 0 and self.tenbit:
            d = self.now(lg['t0'])
            m[0x3807:0x380D] = bytes([d.hour, d.minute, d.second, d.month, d.day, d.year % 100])
        while lg['done'] < lg['max'] and lg['t0'] + lg['done'] * lg['interval'] <= now:
            k, t = lg['done'], lg['t0'] + lg['done'] * lg['interval']
            for c in range(4):
                v = self.reading(c, t)
                if self.tenbit:
                    struct.pack_into('<H', m, lg['bases'][c] + 2 * k, v * 64)
                else:
                    m[lg['bases'][c] + k] = v >> 2
            lg['done'] += 1
            if self.tenbit:
                struct.pack_into('<H', m, 0x3804, lg['done'])
            else:
                struct.pack_into('<H', m, 0x65C, lg['bases'][0] + lg['done'])

    # --- the command interpreter, one connection ---
    def serve(self, conn):
        rx = bytearray()
        timer = None                    # (start, edges sent) while the timer program runs

        def need(n):
            while len(rx) < n:
                wait = None
                if timer:
                    wait = max(0.0, timer[0] + (timer[1] + 1) * self.edge_s - time.monotonic())
                conn.settimeout(wait)
                try:
                    d = conn.recv(4096)
                except socket.timeout:
                    send_edges()
                    continue
                if not d:
                    raise EOFError
                rx.extend(d)
            out = bytes(rx[:n])
            del rx[:n]
            return out

        def send_edges():
            nonlocal timer
            while timer and timer[0] + (timer[1] + 1) * self.edge_s <= time.monotonic():
                k = timer[1] + 1
                conn.sendall(bytes([0x20 if k % 2 else 0x00]) + struct.pack('>I', int(round(k * self.edge_s / TICK))))
                timer = (timer[0], k)

        while True:
            c = need(1)[0]
            with self.lock:
                self.advance()
                if c == 0xFF:
                    conn.sendall(b'\x56')
                elif c == 0x05:
                    conn.sendall(b'\x04')
                elif c == 0x15:
                    p = need(8)
                    try:
                        self.clock = (datetime.datetime(2000 + p[6], p[4], p[5], p[1], p[2], p[3]), time.monotonic())
                    except ValueError:
                        pass
                elif c == 0xC7:
                    conn.sendall(bytes([i & 0xFF for i in self.ids] + [i >> 8 for i in self.ids]))
                elif c == 0xD7:
                    need(1)
                elif c == 0xEF:
                    t = time.monotonic()
                    conn.sendall(b''.join(struct.pack('>H', self.reading(ch, t) << 6) for ch in range(4)))
                elif c == 0x81 and need(2) == b'\xFE\x27':
                    e, s = struct.unpack('>HH', need(4))
                    conn.sendall(bytes(self.mem[s:e]))
                elif c == 0x80:
                    kind = need(2)
                    e, s = struct.unpack('>HH', need(4))
                    self.mem[s:e] = need(e - s)
                    if kind == b'\xC0\x00' and self.program() == b'timer':
                        timer = (time.monotonic(), 0)
                elif c == 0xC0 and need(2) == b'\xC0\x00':
                    if self.program() == b'remote log':
                        self.start_log()
                elif c == 0x00:
                    timer = None


def main():
    p = argparse.ArgumentParser(description='Sense and Control device stand-in')
    ints = lambda s: [int(x, 0) for x in s.split(',')]
    p.add_argument('--port', type=int, default=0)
    p.add_argument('--sensors', type=ints, default=[12, 0, 0, 0])
    p.add_argument('--raw', type=ints, default=[512, 512, 512, 512])
    p.add_argument('--slope', type=lambda s: [float(x) for x in s.split(',')], default=[0, 0, 0, 0])
    p.add_argument('--edge-ms', type=float, default=100)
    p.add_argument('--tenbit', action='store_true')
    dev = Device(p.parse_args())
    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(('127.0.0.1', p.parse_args().port))
    srv.listen(4)
    print('PORT', srv.getsockname()[1], flush=True)

    def run(conn):
        conn.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
        try:
            dev.serve(conn)
        except (EOFError, OSError):
            pass
        conn.close()

    while True:
        conn, _ = srv.accept()
        threading.Thread(target=run, args=(conn,), daemon=True).start()


if __name__ == '__main__':
    main()
