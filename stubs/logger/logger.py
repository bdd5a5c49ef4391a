#!/usr/bin/env python3
"""Stand-in for the data logger device that InterfaceEasySense (004_CalroVan) drives: it answers
the logger's 8-byte command frames (and the 23-byte log setup frame) from a small state read from
a JSON settings file (logger.json beside this file): model and firmware byte, serial number, a
clock, per channel a sensor (cal table, reading that changes over time, ranges, strings, EEPROM,
firmware), stored data sets, timing inputs that change at a steady rate.

The device core (class Logger) is transport independent: a complete frame in, reply byte strings
out; replies that the device sends on its own (stream samples, timing edges, end of a log) go to
the session's send_msg(). Transports are adapters around it:
  network  loopback TCP, every frame both ways led by an 8-byte little-endian length
  serial   loopback TCP carrying the plain byte stream of a serial line (stubs/win32 ports); the
           FrameSplitter finds the frame boundaries itself
More adapters (HID report framings) make a Session of their own kind and call Logger.handle.

Settings: model, firmware, serial, clock (ISO time the device clock starts at), port, serial_port,
timing {period_ms of the input edges, tick_s, count_tick_s}, channels (up to 8: id, class, name,
units, dp, first, last, first_adc, steps, step_bytes, type, settle_ms, reading {base, amp,
period_s, step, step_s}, general, ranges, range, configurable, internal, internal_enabled,
user_cal, firmware, eeprom hex), sets (stored from stand-alone use: kind timing, counting,
snapshot or continuous, start, count, ...), corrupt_checksum (commands whose reply checksum is
spoilt, to try the host's checks), split_replies (network messages go out in two pieces a little
apart, as a real network may deliver them).
Run: python3 logger.py [--config FILE] [--port N] [--serial-port N]   (port 0 picks a free one)
It prints one line per listener, "network 127.0.0.1:PORT" and "serial 127.0.0.1:PORT".
"""
import argparse, datetime, json, math, os, socket, socketserver, struct, threading, time, zlib

SACK, SWDN, SNAK, SCKS, SINV = (b'SACK"', b'SWDN<', b'SNAK-', b'SCKS4', b'SINVA')
PRE_FRACTION = {3: .25, 5: .5, 7: .75, 9: 1.0}


def cs(data):
    return sum(data) & 0xFF


def with_cs(data):
    data = bytes(data)
    return data + bytes([cs(data)])


def text_reply(c1, s):
    """String reply: 'S', c1, L, the characters, then the checksum at index L."""
    b = s.encode('utf-8')[:250]
    return with_cs(b'S' + bytes([c1, 3 + len(b)]) + b)


def bcd(n):
    return (n // 10) * 16 + n % 10


def from_bcd(b):
    return (b >> 4) * 10 + (b & 15)


def bcd_time(dt):
    return bytes(bcd(v) for v in (dt.year % 100, dt.month, dt.day, dt.hour, dt.minute, dt.second))


def time_base_seconds(word):
    """Time-base word: 0x0nnn microseconds, 0x1nnn milliseconds, 0x2nnn seconds."""
    n, unit = word & 0xFFF, word & 0xF000
    return n * {0: 1e-6, 0x1000: 1e-3, 0x2000: 1.0}.get(unit, 1.0)


class Session:
    """One link to the device. kind is 'network', 'serial' or an adapter's own name."""
    def __init__(self, kind, write, wrap=bytes):
        self.kind, self._write, self._wrap, self._lock, self.alive = kind, write, wrap, threading.Lock(), True

    def send_msg(self, msg):
        """One whole message from the device (a reply, a stream sample, an edge, end of log)."""
        self.send(self._wrap(msg))

    def send(self, data):
        with self._lock:
            if self.alive:
                try:
                    self._write(data)
                except OSError:
                    self.alive = False


class Sensor:
    def __init__(self, d):
        self.d = d
        self.range = d.get('range', 0)
        self.eeprom = bytearray(bytes.fromhex(d.get('eeprom', '')).ljust(256, b'\0'))
        self.address = 0
        self.result = 0  # answer of the last pass-through command, read with S H

    def table(self, ext, model):
        """Cal table reply for A J: head, table, checksum at index [2]."""
        d = self.d
        sid = d.get('id', 0)
        steps = d.get('steps', [65535] if sid == 0 else [])
        enc = d.get('step_bytes', 1)
        if enc == 1:
            sb = b''.join(struct.pack('>H', s) for s in steps)
        elif enc == 2:
            sb = bytes(steps)
        else:
            p = steps + [0] * (len(steps) % 2)
            sb = bytes(p[i] * 16 + p[i + 1] for i in range(0, len(p), 2))
        t = bytes([d.get('dp', 1), len(steps) + 1, enc]) + struct.pack('>ffH', d.get('first', 0.0), d.get('last', 100.0), d.get('first_adc', 0))
        t += sb + d.get('name', '').encode('latin-1') + b'\r' + d.get('units', '').encode('latin-1') + b'\r'
        t += struct.pack('>HB', sid, d.get('class', 0))
        if ext:
            t += bytes([d.get('type', 1 if sid else 0), d.get('settle_ms', 0) // 100])
        body = bytearray(b'SJ\0' + (b'' if model == 1 else b'\0') + t)  # the Interface model sends no byte [3]
        body[2] = len(body)  # index of the checksum
        return with_cs(body)

    def raw(self, t):
        r = self.d.get('reading', {})
        v = r.get('base', 0) + r.get('amp', 0) * math.sin(2 * math.pi * t / r.get('period_s', 10.0))
        v += r.get('step', 0) * int(t / r.get('step_s', 1.0))
        return max(0, min(65535, int(round(v))))

    def strings(self):
        return self.d.get('general', ''), self.d.get('ranges', [])


class DataSet:
    def __init__(self, kind, start, mask=0, tb=0x2001, **kw):
        self.kind, self.start, self.mask, self.tb = kind, start, mask, tb
        self.frame = bytes(22)  # stored setup frame (bytes 0-21)
        self.sub, self.pre = 1, 0
        self.samples = {}       # channel -> raw readings
        self.tables = {}        # channel -> Sensor whose table was live when logged
        self.desc, self.snaps, self.records = '', [], []
        self.mode, self.p1, self.p4, self.p5 = 0, 0.0, 0, 0
        self.__dict__.update(kw)

    def count(self):
        if self.kind in ('timing', 'counting'):
            return len(self.records)
        return len(self.snaps) if self.kind == 'snapshot' else max([len(v) for v in self.samples.values()] + [0])

    def header(self):
        """B A set 0: a head byte, then the stored setup frame shifted by one, with the
        pre-trigger sample at 11-12, the family and kind at 13-14 and the reading count at 23-24."""
        h = bytearray(b'S' + self.frame + b'\0\0\0')
        h[1:7] = bcd_time(self.start)
        fam = {'continuous': 0, 'snapshot': 0x10, 'timing': 0x20, 'counting': 0x30}[self.kind]
        h[11:13] = struct.pack('>H', self.pre)
        h[13] = fam | (self.frame[12] & 0x0F)
        h[14] = self.sub
        h[16:18] = struct.pack('>H', self.tb)
        h[20] = self.mask
        h[23:25] = struct.pack('>H', self.count())
        return with_cs(h[:25])


class Logger:
    def __init__(self, cfg):
        self.cfg = cfg
        self.model, self.fw = cfg.get('model', 29), cfg.get('firmware', 0x22)
        chans = cfg.get('channels', [])
        self.sensors = [Sensor(chans[i] if i < len(chans) else {}) for i in range(8)]
        self.t0 = time.time()
        clk = cfg.get('clock')
        self.clock_offset = (datetime.datetime.fromisoformat(clk) - datetime.datetime.now()) if clk else datetime.timedelta()
        tm = cfg.get('timing', {})
        self.edge_period = tm.get('period_ms', 50) / 1000.0
        self.tick = tm.get('tick_s', 5.33333333e-06)
        self.count_tick = tm.get('count_tick_s', 2.1333333333e-05)
        self.corrupt = set(cfg.get('corrupt_checksum', []))
        self.rails = True
        self.lock = threading.RLock()
        self.expect_setup = None     # session that was told SWDN and owes the setup frame
        self.ram_log = False
        self.sets, self.ram_set = [], None
        self.log = self.stream = self.timing = None  # running jobs: (thread, stop event, ...)
        for s in cfg.get('sets', []):
            self.sets.append(self.stored_set(s))

    # ---- state -------------------------------------------------------------------------------
    def now(self):
        return datetime.datetime.now() + self.clock_offset

    def raw_all(self, t=None):
        t = time.time() - self.t0 if t is None else t
        return [s.raw(t) if self.rails else 0 for s in self.sensors]

    def inputs(self, t):
        """Timing inputs: A changes every edge period, B every second one."""
        n = int(t / self.edge_period + 1e-6)
        return (n & 1) | ((n >> 1) & 1) << 1

    def stored_set(self, s):
        """A data set the device holds from stand-alone use, computed from the settings."""
        start = datetime.datetime.fromisoformat(s.get('start', '2026-01-01T09:00:00'))
        kind = s['kind']
        n = s.get('count', 10)
        if kind in ('timing', 'counting'):
            per = s.get('period_ms', 100) / 1000.0
            tick = self.tick if kind == 'timing' else self.count_tick
            recs = [(self.inputs(i * self.edge_period), int(round(i * per / tick))) for i in range(1, n + 1)]
            return DataSet(kind, start, mask=s.get('mask', 0), records=recs, mode=s.get('mode', 0x10 if kind == 'timing' else 0xF0),
                           p1=s.get('p1', 0.0), p4=s.get('p4', 0), p5=s.get('p5', 0), sub=0, desc=s.get('description', ''))
        mask = s.get('mask', 1)
        iv = time_base_seconds(s.get('time_base', 0x2001))
        ds = DataSet(kind, start, mask=mask, tb=s.get('time_base', 0x2001), desc=s.get('description', ''), sub=s.get('sub', 4 if kind == 'snapshot' else 1))
        for ch in range(8):
            if mask >> ch & 1:
                ds.samples[ch] = [self.sensors[ch].raw(i * iv) for i in range(n)]
                ds.tables[ch] = self.sensors[ch]
        if kind == 'snapshot':
            comments = s.get('comments', [])
            ds.snaps = [(start + datetime.timedelta(seconds=i * iv), comments[i] if i < len(comments) else '') for i in range(n)]
        return ds

    def data_set(self, n):
        if n == 255:
            return self.ram_set
        return self.sets[n] if n < len(self.sets) else None

    # ---- frames ------------------------------------------------------------------------------
    def handle(self, sess, frame):
        """One complete frame from the host; returns the replies to send back, in order."""
        with self.lock:
            if self.expect_setup is sess and len(frame) == 23:
                self.expect_setup = None
                if cs(frame[:22]) != frame[22]:
                    return [SCKS]
                self.start_log(sess, frame[:22])
                return [SACK]
            if len(frame) == 1 and frame[0] == 0:
                return []  # liveness byte
            if len(frame) != 8 or cs(frame[:7]) != frame[7]:
                return [SCKS]  # garbled: some reply, so zero padding realigns the host
            name = frame[:2].decode('latin-1')
            fn = getattr(self, 'cmd_' + name, None)
            out = fn(sess, frame[2], frame[3], frame[4], frame[5], frame[6]) if fn else [SINV]
            if name in self.corrupt and out:
                out = [out[0][:-1] + bytes([(out[0][-1] + 1) & 0xFF])] + out[1:]
            return out

    # identify, line speed, program mode, WiFi discovery, serial number
    def cmd_AA(self, sess, *p):
        self.rails = True
        return [with_cs(b'SV' + bytes([self.model, self.fw]))]

    def cmd_AF(self, sess, p1, *p):
        return [SACK]

    def cmd_AT(self, sess, pm, *p):
        return [with_cs(b'ST' + bytes([pm, 0]))]

    def cmd_EA(self, sess, off, *p):
        return [SACK]

    def cmd_AL(self, sess, fmt, *p):
        sn = str(self.cfg.get('serial', '0'))
        if fmt == 1:
            return [text_reply(ord('L'), sn)]
        return [with_cs(struct.pack('>I', int(sn) if sn.isdigit() else zlib.crc32(sn.encode())))]

    # clock
    def cmd_BF(self, sess, y, m, d, *p):
        try:
            self.set_clock(self.now().replace(year=2000 + from_bcd(y), month=from_bcd(m), day=from_bcd(d)))
        except ValueError:
            return [SNAK]
        return [SACK]

    def cmd_BG(self, sess, h, m, s, *p):
        try:
            self.set_clock(self.now().replace(hour=from_bcd(h), minute=from_bcd(m), second=from_bcd(s)))
        except ValueError:
            return [SNAK]
        return [SACK]

    def set_clock(self, dt):
        self.clock_offset = dt - datetime.datetime.now()

    # live readings, rails, cal tables
    def cmd_AI(self, sess, *p):
        return [with_cs(b'SI' + b''.join(struct.pack('>H', v) for v in self.raw_all()[:4]))]

    def cmd_AS(self, sess, *p):
        return [with_cs(b'SS' + b''.join(struct.pack('>H', v) for v in self.raw_all()))]

    def cmd_AE(self, sess, ch, *p):
        return [with_cs(b'SE' + struct.pack('>H', self.raw_all()[ch & 7]))]

    def cmd_AJ(self, sess, set_no, ch, ext, *p):
        if ch > 7:
            return [SNAK]
        if set_no == 255:
            sensor = self.sensors[ch]
        else:
            ds = self.data_set(set_no)
            if ds is None:
                return [SNAK]
            sensor = ds.tables.get(ch, Sensor({}))
        return [sensor.table(ext, self.model)]

    # stop / abort / rails off
    def cmd_AQ(self, sess, what, *p):
        out = [SACK]
        if what == 4:
            self.rails = False
            return out
        for job in (self.stream, self.timing):
            if job:
                job[1].set()
        self.stream = self.timing = None
        if self.log:
            th, stop, _ = self.log
            self.log_end_reply = True   # an aborted scan always ends with its reply
            stop.set()
            th.join(2)
            if what == 3:
                return []  # the end-of-log SACK is the answer
        return out

    # real-time stream: one frame of 8 big-endian readings per interval, no reply to the start
    def cmd_AW(self, sess, mask, hi, lo, *p):
        iv = max(time_base_seconds(hi << 8 | lo), 0.005)
        if self.stream:
            self.stream[1].set()
        stop, t_start = threading.Event(), time.time()

        def run():
            k = 1
            while not stop.wait(max(0, t_start + k * iv - time.time())):
                vals = self.raw_all()
                sess.send_msg(b''.join(struct.pack('>H', v if mask >> i & 1 else 0) for i, v in enumerate(vals)))
                k += 1
        self.stream = (threading.Thread(target=run, daemon=True), stop)
        self.stream[0].start()
        return []

    # timing: edge records [inputs, ticks big-endian] at a steady rate
    def cmd_AG(self, sess, *p):
        if self.timing:
            self.timing[1].set()
        stop = threading.Event()
        t_start = time.time()

        def run():
            k = 1
            while not stop.wait(max(0, t_start + k * self.edge_period - time.time())):
                t = k * self.edge_period
                sess.send_msg(bytes([self.inputs(t)]) + struct.pack('>I', int(round(t / self.tick)) & 0xFFFFFFFF))
                k += 1
        self.timing = (threading.Thread(target=run, daemon=True), stop)
        self.timing[0].start()
        # Off the network, models without the PIC HID link answer the start with one byte.
        pic_hid = self.model in (25, 28, 30, 33, 34, 35, 38)
        return [b'S'] if sess.kind != 'network' and not pic_hid else [SACK]

    # remote logging and fast/scope scans
    def cmd_BD(self, sess, ram, *p):
        if self.log:
            return [SNAK]
        self.expect_setup, self.ram_log = sess, ram == 1
        return [SWDN]

    def start_log(self, sess, fr):
        stop = threading.Event()
        self.log_end_reply = fr[9] != 0  # byte 9 set: the host waits on the link for the end
        th = threading.Thread(target=self.run_log, args=(sess, fr, stop, self.ram_log), daemon=True)
        self.log = (th, stop, fr)
        th.start()

    def run_log(self, sess, fr, stop, ram):
        iv = time_base_seconds(fr[15] << 8 | fr[16])
        n, mask, trig = fr[20] << 8 | fr[21], fr[19], fr[6]
        kind = trig & 0xF0
        # Trigger byte 6: 0x00 none and 0x20 Enter (taken as pressed at once) start now, 0x10 at the
        # clock time in bytes 0-5, 0x40-0x70 on a channel's level or edge (0x08: input A or B).
        if kind == 0x10:
            try:
                at = datetime.datetime(2000 + from_bcd(fr[0]), from_bcd(fr[1]), from_bcd(fr[2]), from_bcd(fr[3]), from_bcd(fr[4]), from_bcd(fr[5]))
            except ValueError:
                at = self.now()
            while self.now() < at and not stop.wait(0.02):
                pass
        cond = kind >= 0x40
        thr = fr[7] << 8 | fr[8]
        pre_n = min(int(n * PRE_FRACTION.get(fr[12], 0)), n - 1) if cond else 0
        rows, pre, prev, pre_count, start, t_run, i = [], [], None, 0, self.now(), time.time(), 0
        while len(rows) < n and not stop.is_set():
            target = t_run + i * iv
            if target - time.time() > 0 and stop.wait(target - time.time()):
                break
            t = target - self.t0
            row = self.raw_all(t)
            i += 1
            if cond:  # analogue: raw reading against the raw threshold; digital: input A or B
                v, th = (self.inputs(t) >> (trig & 1) & 1, 0.5) if trig & 0x08 else (row[trig & 7], thr)
                c = trig & 0x70
                hit = (c == 0x40 and v > th) or (c == 0x60 and v < th) or (prev is not None and (
                    (c == 0x50 and prev <= th < v) or (c == 0x70 and prev >= th > v)))
                prev = v
                if not hit:
                    pre = (pre + [row])[-pre_n:] if pre_n else []
                    continue
                cond, rows, pre_count = False, pre, len(pre)
                start = self.now() - datetime.timedelta(seconds=pre_count * iv)
            rows.append(row)
        ds = DataSet('continuous', start, mask=mask, tb=fr[15] << 8 | fr[16], frame=bytes(fr), sub=2 if fr[9] else 1, pre=pre_count)
        for ch in range(8):
            if mask >> ch & 1:
                ds.samples[ch] = [r[ch] for r in rows]
                ds.tables[ch] = self.sensors[ch]
        if ram:
            self.ram_set = ds
        else:
            self.sets.append(ds)
        self.log = None
        if self.log_end_reply:
            sess.send_msg(SACK)

    # stored data sets
    def cmd_BH(self, sess, *p):
        return [with_cs(b'SH' + bytes([len(self.sets), 0]))]

    def cmd_BA(self, sess, set_no, what, *p):
        ds = self.data_set(set_no)
        if ds is None:
            return [SNAK]
        if what == 0:
            return [ds.header()]
        if what == 1:
            return [text_reply(ord('A'), ds.desc) if ds.desc else SNAK]
        h = bytearray(b'S' + struct.pack('>HfHH', ds.mode, ds.p1, ds.p4, ds.p5) + bytes(12))
        return [with_cs(h)]

    def cmd_BJ(self, sess, set_no, *p):
        if set_no >= len(self.sets):
            return [SNAK]
        del self.sets[set_no]
        return [SACK]

    def samples(self, ds, ch, a, b):
        vals = ds.samples.get(ch, [])
        return with_cs(b'S' + b''.join(struct.pack('>H', vals[i] if i < len(vals) else 0) for i in range(a, b + 1)))

    def records(self, ds, a, b):
        out = b'S'
        for i in range(a, b + 1):
            d, t = ds.records[i] if i < len(ds.records) else (0, 0)
            out += bytes([d]) + struct.pack('>I', t)
        return with_cs(out)

    def cmd_data(self, sess, c1, set_no, a_hi, a_lo, b_hi, b_lo):
        ds = self.data_set(set_no)
        a, b = a_hi << 8 | a_lo, b_hi << 8 | b_lo
        if ds is None or (b < a and c1 not in b'UV'):
            return [SNAK]
        if ord('A') <= c1 <= ord('H'):
            return [self.samples(ds, c1 - ord('A'), a, b)]
        if c1 in b'SI':
            return [self.records(ds, a, b)]
        snap = ds.snaps[a] if a < len(ds.snaps) else None
        if c1 == ord('U'):
            return [with_cs(b'S' + bcd_time(snap[0] if snap else ds.start))]
        return [text_reply(ord('V'), snap[1]) if snap and snap[1] else SNAK]

    # sensors, new commands
    def cmd_DA(self, sess, s, q, *p):
        if s > 7 or q > 4:
            return [SNAK]
        d = self.sensors[s].d
        v = [d.get('configurable', 0), len(d.get('ranges', [])), self.sensors[s].range, d.get('internal', 0), d.get('internal_enabled', 1)][q]
        return [with_cs(bytes([ord('S'), v & 0xFF, 0, 0]))]

    def cmd_DB(self, sess, s, r, *p):
        if s > 7 or r >= max(1, len(self.sensors[s].d.get('ranges', []))):
            return [SNAK]
        self.sensors[s].range = r
        return [SACK]

    def cmd_DC(self, sess, s, *p):
        return [text_reply(ord('C'), self.sensors[s & 7].strings()[0][:32])]

    def cmd_DD(self, sess, s, idx, *p):
        rs = self.sensors[s & 7].strings()[1]
        return [text_reply(ord('D'), rs[idx][:32] if idx < len(rs) else '')]

    # sensors, older pass-through pair: S G sends a command to the sensor, S H reads its answer
    def cmd_SG(self, sess, s, nbytes, cmd, p1, p2):
        if s > 7:
            return [SNAK]
        sn = self.sensors[s]
        d = sn.d
        gen, rs = sn.strings()
        if cmd == 0x90: sn.result = d.get('configurable', 0)
        elif cmd == 0x91: sn.result = len(rs)
        elif cmd == 0x92: sn.result = sn.range
        elif cmd == 0x93: sn.range = sn.result = p1
        elif cmd == 0x94: sn.result = ord(gen[p1]) if p1 < len(gen) else 0
        elif cmd == 0x95: sn.result = ord(rs[p1][p2]) if p1 < len(rs) and p2 < len(rs[p1]) else 0
        elif cmd == 0x96: uc = d.get('user_cal', []); sn.result = uc[p1] if p1 < len(uc) else 0
        elif cmd == 0x86: sn.result = d.get('firmware', 0)
        elif cmd == 0x83: sn.address = (p1 << 8 | p2) % len(sn.eeprom)
        elif cmd == 0x84: sn.eeprom[sn.address] = p1
        elif cmd == 0x85: sn.result = sn.eeprom[sn.address]
        else: return [SNAK]
        return [SACK]

    def cmd_SH(self, sess, s, *p):
        return [with_cs(b'PT' + bytes([self.sensors[s & 7].result & 0xFF, 0]))]


for _c in 'ABCDEFGHSIUV':
    setattr(Logger, 'cmd_C' + _c, lambda self, sess, *p, _c=_c: self.cmd_data(sess, ord(_c), *p))


class FrameSplitter:
    """Finds frames in a plain byte stream: 8-byte frames, the 23-byte setup frame when the device
    owes one, stray 0x00 liveness bytes between frames skipped. A garbled frame is still 8 bytes:
    the core answers it, and the host's zero padding brings the next frame back into line."""
    def __init__(self, core, sess):
        self.core, self.sess, self.buf, self.last = core, sess, bytearray(), 0.0

    def feed(self, data):
        frames = []
        if time.time() - self.last > 0.5:
            self.buf.clear()  # a frame left unfinished for longer than the host waits is dropped
        self.last = time.time()
        for b in data:
            if not self.buf and b == 0:
                continue
            self.buf.append(b)
            need = 23 if self.core.expect_setup is self.sess else 8
            if len(self.buf) >= need:
                frames.append(bytes(self.buf))
                self.buf.clear()
        return frames


def recv_exact(sock, n):
    data = b''
    while len(data) < n:
        chunk = sock.recv(n - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def serve(core, port, kind):
    class Handler(socketserver.BaseRequestHandler):
        def handle(self):
            sock = self.request
            sock.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
            if kind == 'network':
                def write(data):
                    if core.cfg.get('split_replies'):
                        sock.sendall(data[:len(data) // 2])
                        time.sleep(0.02)
                        data = data[len(data) // 2:]
                    sock.sendall(data)
                sess = Session(kind, write, lambda m: struct.pack('<Q', len(m)) + m)
            else:
                sess = Session(kind, sock.sendall)
                splitter = FrameSplitter(core, sess)
            try:
                while True:
                    if kind == 'network':
                        frames = [recv_exact(sock, struct.unpack('<Q', recv_exact(sock, 8))[0])]
                    else:
                        data = sock.recv(4096)
                        if not data:
                            break
                        frames = splitter.feed(data)
                    for f in frames:
                        for r in core.handle(sess, f):
                            sess.send_msg(r)
            except (EOFError, OSError):
                pass
            sess.alive = False

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    srv = socketserver.ThreadingTCPServer(('127.0.0.1', port), Handler)
    srv.daemon_threads = True
    threading.Thread(target=srv.serve_forever, daemon=True).start()
    print('%s 127.0.0.1:%d' % (kind, srv.server_address[1]), flush=True)
    return srv


def main():
    ap = argparse.ArgumentParser(description='Data logger device stand-in')
    ap.add_argument('--config', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'logger.json'))
    ap.add_argument('--port', type=int, help='network (length-framed) TCP port, 0 = any free port')
    ap.add_argument('--serial-port', type=int, help='plain byte-stream TCP port, 0 = any free port')
    a = ap.parse_args()
    with open(a.config) as f:
        cfg = json.load(f)
    core = Logger(cfg)
    port = cfg.get('port', 5010) if a.port is None else a.port
    sport = cfg.get('serial_port') if a.serial_port is None else a.serial_port
    serve(core, port, 'network')
    if sport is not None:
        serve(core, sport, 'serial')
    try:
        threading.Event().wait()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
