#!/usr/bin/env python3
"""Stand-in for the BLE USB dongle (BGAPI over its USB serial port) with logger peripherals in range.

It makes a pseudo-terminal for the proxy to open as the dongle's serial port, answers the BGAPI
commands the proxy sends and, while scanning, reports the adverts of the peripherals named in its
settings. A connected peripheral has the logger's data characteristic and its client config
descriptor: fragments written to the characteristic are joined and sent, framed as an 8-byte
little-endian length then the payload, to the loopback TCP address in the settings (the logger
stand-in); each frame coming back is sent to the proxy as notification fragments.

Usage: python3 dongle.py [settings file]    (default: dongle.conf beside this file)
Prints the pseudo-terminal's path as its first output line.
"""
import os
import socket
import struct
import sys
import threading
import time
import tty

SERVICE = bytes.fromhex('66215992CEBB4E2A912D720154727A54')[::-1]     # UUIDs go least significant byte first
DATA_CHARACTERISTIC = bytes.fromhex('DCD78097D0AA40FAB8C28884BE35B61F')[::-1]
# Attribute table of each peripheral: GAP service with its device name, then the logger service
# with the data characteristic and its client config descriptor.
ATTRIBUTES = [(1, b'\x00\x28'), (2, b'\x03\x28'), (3, b'\x00\x2a'), (4, b'\x00\x28'),
              (5, b'\x03\x28'), (6, DATA_CHARACTERISTIC), (7, b'\x02\x29')]
DATA_HANDLE, CONFIG_HANDLE = 6, 7
CONNECTION = 0
MAX_FRAGMENT_DATA = 18
OK, WRONG_STATE, NOT_CONNECTED = 0, 0x0181, 0x0186
LOCAL_HOST_TERMINATED = 0x0216


def load_settings(path):
    settings = {}
    with open(path) as f:
        for line in f:
            line = line.strip()
            if line and not line.startswith('#') and '=' in line:
                key, value = line.split('=', 1)
                settings[key.strip()] = value.strip()
    return settings


def result(code):
    return struct.pack('<H', code)


class Dongle:
    def __init__(self, settings):
        named = [(n, False) for n in settings.get('short_names', '').split(',') if n]
        named += [(n, True) for n in settings.get('names', '').split(',') if n]
        self.peripherals = [(bytes([0x11 + i, 0x22, 0x33, 0x44, 0x55, 0x66]), name.encode('ascii'), complete)
                            for i, (name, complete) in enumerate(named)]
        host, port = settings.get('forward', '127.0.0.1:9900').rsplit(':', 1)
        self.forward = (host, int(port))
        self.master, slave = os.openpty()
        tty.setraw(slave)
        self.path = os.ttyname(slave)
        os.close(slave)
        self.lock = threading.Lock()    # guards the state below and every write to the port
        self.scanning = False
        self.connected = None           # address of the connected peripheral
        self.notify = False
        self.parts = {}                 # packet id -> (next fragment number, data so far)
        self.sock = None                # connection to the forward address
        self.reply_id = 0

    def send(self, kind, cls, cmd, payload):
        os.write(self.master, bytes([kind, len(payload), cls, cmd]) + payload)

    def respond(self, cls, cmd, payload):
        self.send(0x00, cls, cmd, payload)

    def event(self, cls, cmd, payload):
        self.send(0x80, cls, cmd, payload)

    def run(self):
        buf = b''
        while True:
            try:
                data = os.read(self.master, 4096)
            except OSError:             # the port is not open (yet, or any more)
                with self.lock:
                    self.scanning = False
                    self.drop()
                buf = b''
                time.sleep(0.05)
                continue
            buf += data
            while len(buf) >= 4 and len(buf) >= 4 + buf[1]:
                packet, buf = buf[:4 + buf[1]], buf[4 + buf[1]:]
                with self.lock:
                    self.command(packet[2], packet[3], packet[4:])

    def command(self, cls, cmd, p):
        if (cls, cmd) == (0, 1):                        # system hello
            self.respond(0, 1, b'')
        elif (cls, cmd) == (0, 0):                      # system reset: no response, boot event
            self.scanning = False
            self.drop()
            self.event(0, 0, struct.pack('<HHHHBBB', 1, 3, 0, 1, 1, 1, 1))
        elif (cls, cmd) == (6, 7):                      # gap set scan parameters
            self.respond(6, 7, result(OK))
        elif (cls, cmd) == (6, 2):                      # gap discover
            code = WRONG_STATE if self.connected else OK
            self.scanning = self.scanning or code == OK
            self.respond(6, 2, result(code))
        elif (cls, cmd) == (6, 4):                      # gap end procedure
            self.respond(6, 4, result(OK if self.scanning else WRONG_STATE))
            self.scanning = False
        elif (cls, cmd) == (6, 3):                      # gap connect direct
            if self.scanning or self.connected:
                self.respond(6, 3, result(WRONG_STATE) + bytes([CONNECTION]))
                return
            self.respond(6, 3, result(OK) + bytes([CONNECTION]))
            if any(address == p[0:6] for address, _, _ in self.peripherals):
                self.connected, self.notify, self.parts = p[0:6], False, {}
                # connected and completed; address, type, interval (the maximum asked), timeout, latency, no bond
                self.event(3, 0, bytes([CONNECTION, 0x05]) + p[0:7] + p[9:11] + p[11:13] + p[13:15] + b'\xff')
        elif (cls, cmd) == (3, 0):                      # connection disconnect
            if not self.connected:
                self.respond(3, 0, bytes([p[0]]) + result(NOT_CONNECTED))
                return
            self.respond(3, 0, bytes([p[0]]) + result(OK))
            self.drop()
            self.event(3, 4, bytes([p[0]]) + result(LOCAL_HOST_TERMINATED))
        elif (cls, cmd) == (4, 3):                      # attclient find information
            if not self.connected:
                self.respond(4, 3, bytes([p[0]]) + result(NOT_CONNECTED))
                return
            self.respond(4, 3, bytes([p[0]]) + result(OK))
            first, last = struct.unpack('<HH', p[1:5])
            for handle, uuid in ATTRIBUTES:
                if first <= handle <= last:
                    self.event(4, 4, bytes([p[0]]) + struct.pack('<HB', handle, len(uuid)) + uuid)
            self.event(4, 1, bytes([p[0]]) + result(OK) + struct.pack('<H', last))
        elif (cls, cmd) in ((4, 5), (4, 6)):            # attclient attribute write / write command
            if not self.connected:
                self.respond(cls, cmd, bytes([p[0]]) + result(NOT_CONNECTED))
                return
            self.respond(cls, cmd, bytes([p[0]]) + result(OK))
            handle, value = struct.unpack('<H', p[1:3])[0], p[4:4 + p[3]]
            if handle == CONFIG_HANDLE:
                self.notify = len(value) > 0 and (value[0] & 1) == 1
            elif handle == DATA_HANDLE:
                self.fragment(value)
            if cmd == 5:                                # the peripheral acknowledged the write
                self.event(4, 1, bytes([p[0]]) + result(OK) + struct.pack('<H', handle))
        else:
            print('dongle: command %d/%d not handled' % (cls, cmd), file=sys.stderr, flush=True)

    def drop(self):
        """The link is gone: forget the peripheral's state and close its forward connection."""
        self.connected, self.notify, self.parts = None, False, {}
        if self.sock:
            try:
                self.sock.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass
            self.sock.close()
            self.sock = None

    def fragment(self, value):
        """[packet id][fragment number, 0x80 on the last][data]: joins a packet, forwards it whole."""
        if len(value) < 2:
            return
        packet_id, number, last = value[0], value[1] & 0x7F, value[1] & 0x80
        expected, data = self.parts.pop(packet_id, (0, b''))
        if number != expected:
            if number != 0:
                return
            data = b''
        data += value[2:]
        if not last:
            self.parts[packet_id] = ((number + 1) & 0x7F, data)
            return
        if self.sock is None:
            try:
                self.sock = socket.create_connection(self.forward, timeout=5)
            except OSError as e:
                print('dongle: cannot reach %s:%d: %s' % (self.forward + (e,)), file=sys.stderr, flush=True)
                return
            self.sock.settimeout(None)
            threading.Thread(target=self.replies, args=(self.sock,), daemon=True).start()
        try:
            self.sock.sendall(struct.pack('<Q', len(data)) + data)
        except OSError:
            self.drop_forward()

    def drop_forward(self):
        self.sock.close()
        self.sock = None

    def replies(self, sock):
        """Each frame from the forward address goes to the proxy as notifications, 18 bytes a fragment."""
        stream = sock.makefile('rb')
        while True:
            head = stream.read(8)
            if len(head) < 8:
                break
            length = struct.unpack('<Q', head)[0]
            payload = stream.read(length)
            if len(payload) < length:
                break
            with self.lock:
                if self.sock is not sock or not self.notify:
                    continue
                packet_id, self.reply_id = self.reply_id, (self.reply_id + 1) & 0xFF
                chunks = [payload[i:i + MAX_FRAGMENT_DATA] for i in range(0, len(payload), MAX_FRAGMENT_DATA)] or [b'']
                for number, chunk in enumerate(chunks):
                    fragment = bytes([packet_id, (number & 0x7F) | (0x80 if number == len(chunks) - 1 else 0)]) + chunk
                    self.event(4, 5, bytes([CONNECTION]) + struct.pack('<HBB', DATA_HANDLE, 1, len(fragment)) + fragment)
        with self.lock:
            if self.sock is sock:
                self.drop_forward()

    def advertise(self):
        """While scanning, every peripheral's advert (service UUID) and scan response (name) four times a second."""
        while True:
            time.sleep(0.25)
            with self.lock:
                if not self.scanning:
                    continue
                for address, name, complete in self.peripherals:
                    advert = bytes([2, 0x01, 0x06, 17, 0x07]) + SERVICE
                    scan_response = bytes([len(name) + 1, 0x09 if complete else 0x08]) + name
                    for packet_type, data in ((0, advert), (4, scan_response)):
                        self.event(6, 0, bytes([0xC4, packet_type]) + address + bytes([0, 0xFF, len(data)]) + data)


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    settings = load_settings(sys.argv[1] if len(sys.argv) > 1 else os.path.join(here, 'dongle.conf'))
    dongle = Dongle(settings)
    link = settings.get('link', '')
    if link:
        if os.path.islink(link):
            os.remove(link)
        os.symlink(dongle.path, link)
    print(dongle.path, flush=True)
    threading.Thread(target=dongle.advertise, daemon=True).start()
    try:
        dongle.run()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
