#!/usr/bin/env python3
"""Stand-in for the temperature/humidity data logger hardware that the program talks to.

It holds its own simulated state (serial number, two ports with a temperature and a humidity
channel each, a clock, samples stored since it started, alarm limits, a battery) and answers
the program's device protocol from that state:
  - protocol 2n (HTTP, chunked replies) on --host (127.0.0.1):--port, for the program's client mode;
  - the device-initiated mode with --connect HOST:PORT (the program's listener): it connects
    and answers every request on that one socket;
  - protocol 2 (raw ASCII, 0x5C doubled) on a pseudo-terminal linked as --serial DIR/COMn.
Commands: I, ?, T, A, D, d and R (R leaves application mode: it answers nothing afterwards).
Python 3 standard library only. It stops by itself after --lifetime seconds (0 = never).
"""
import argparse
import datetime
import math
import os
import socket
import threading
import time

CHANNELS = 2          # channels per port: 1 temperature (int16, 0.01 C), 2 humidity (uint16, 0.01 %)
PORTS = 2
TEST_START_SLOT, TEST_END_SLOT, MISSING_SLOT, ALARM_SLOT = 10, 15, 20, 1


class Logger:
    def __init__(self, serial, store_period, history):
        self.serial = serial
        self.store_period = store_period
        now = int(time.time())
        self.start = now - now % store_period - history * store_period
        self.booted = time.time()
        self.requests = 0
        self.bootloader = False
        self.lock = threading.Lock()
        # Port 2 runs warm, above its high limit, so it always reports an alarm.
        self.base = [(21.0, 45.0), (33.0, 55.0)]
        self.limits = [((10.0, 60, 30.0, 120), (20.0, 60, 80.0, 60)),
                       ((10.0, 60, 30.0, 60), (20.0, 60, 80.0, 60))]

    # ---- simulated state --------------------------------------------------------------
    def value(self, port, channel, t):
        swing = math.sin(2 * math.pi * (t % 3600) / 3600.0)
        return round(self.base[port][channel] + (2.0 if channel == 0 else 5.0) * swing, 2)

    def stored(self, now=None):
        """Number of stored sample slots and the time of the last one."""
        now = int(now if now is not None else time.time())
        count = (now - self.start) // self.store_period + 1
        return count, self.start + (count - 1) * self.store_period

    def alarm_state(self, port, channel, v):
        low, _, high, _ = self.limits[port][channel]
        return 'L' if v < low else 'H' if v > high else 'N'

    @staticmethod
    def stamp(t, fmt):
        return datetime.datetime.fromtimestamp(t).strftime(fmt)

    # ---- replies ----------------------------------------------------------------------
    def info(self):
        return ("ThermaViewer2 2.4.1\nSerial %d\n%d ports\n%d channels\n65536 bytes memory\n"
                % (self.serial, PORTS, CHANNELS))

    def sensor_info(self):
        count, last = self.stored()
        out = []
        for port in range(PORTS):
            out += ["%d" % (port + 1), "Model TH-1", "Serial %06d" % (self.serial % 1000 + port + 1),
                    "%d channels" % CHANNELS, "Calibrated 03/04/23 10:00:00", "0 points", "0 points",
                    "Sampled every 10 seconds", "Stored every %d seconds" % self.store_period,
                    self.stamp(last, "%m/%d/%y"), self.stamp(last, "%H:%M:%S"),
                    self.stamp(self.start, "%m/%d/%y"), self.stamp(self.start, "%H:%M:%S"),
                    "1T", "16 bits signed", "7FFF 327.67", "8000 -327.68", "^C", "IIR filter 50% last output",
                    "2H", "16 bits unsigned", "FFFF 655.35", "0000 0.00", "%", "IIR filter 50% last output"]
        return "\n".join(out) + "\n"

    def current(self):
        now = time.time()
        values, states = [], []
        for port in range(PORTS):
            for channel in range(CHANNELS):
                v = self.value(port, channel, now)
                values.append(("%.2f ^C" if channel == 0 else "%.1f %%") % v)
                states.append(self.alarm_state(port, channel, v))
        return "T%s,%s,%s,G\n" % (self.stamp(now, "%y%m%d%H%M%S"), ",".join(values), ",".join(states))

    def alarm_info(self):
        out = ["AC alarm enabled"]
        for port in range(PORTS):
            out.append("Port %d: close relay for 60 seconds" % (port + 1))
            for channel, name in enumerate(("Temperature", "Humidity")):
                low, low_s, high, high_s = self.limits[port][channel]
                out.append("Channel %d: %s < %.1f for %d seconds" % (channel + 1, name, low, low_s))
                out.append("%s > %.1f for %d seconds" % (name, high, high_s))
        return "\n".join(out) + "\n"

    def debug_info(self):
        count, _ = self.stored()
        return ("Uptime %d seconds\nRequests %d\nStored samples %d per port\nBattery good\n"
                % (time.time() - self.booted, self.requests, count))

    def samples(self, request):
        """'dPPMMDDYYhhmmssNNNNNN': NNNNNN slot records from that time, markers taking no slot."""
        port = int(request[1:3]) - 1
        t = int(datetime.datetime.strptime(request[3:15], "%m%d%y%H%M%S").timestamp())
        slots = int(request[15:21])
        count, _ = self.stored()
        first = round((t - self.start) / self.store_period)
        missing = -32765 + 2 * CHANNELS
        data = bytearray()

        def record(temperature, humidity):
            data.extend(temperature.to_bytes(2, "big", signed=True) + humidity.to_bytes(2, "big"))

        for slot in range(first, first + slots):
            if slot == TEST_START_SLOT:
                record(-32768, 0)
            if slot == TEST_END_SLOT:
                record(-32767, 0)
            if port == 1 and slot == ALARM_SLOT:
                record(-32766 + 0, 0)                     # alarm start on channel 1
            if slot < 0 or slot >= count or slot == MISSING_SLOT:
                record(missing, 0)
                continue
            at = self.start + slot * self.store_period
            record(int(round(self.value(port, 0, at) * 100)), int(round(self.value(port, 1, at) * 100)))
        return bytes(data) + bytes([sum(data) % 256]) + bytes(4)

    def answer(self, command):
        """The reply body for one command, or None for no reply."""
        with self.lock:
            self.requests += 1
            if self.bootloader:
                return None
            c = command[:1]
            if c == "R":
                if command[1:] == "%010d" % self.serial:
                    self.bootloader = True
                return None
            replies = {"I": self.info, "?": self.sensor_info, "T": self.current, "A": self.alarm_info,
                       "D": self.debug_info}
            if c in replies:
                return replies[c]().encode()
            if c == "d" and len(command) == 21:
                return self.samples(command)
            return None


# ---- protocol 2n: HTTP with chunked replies ----------------------------------------------
def serve_http(device, conn):
    conn.settimeout(30)
    buf = b""
    try:
        while True:
            while b"\r\n\r\n" not in buf:
                chunk = conn.recv(4096)
                if not chunk:
                    return
                buf += chunk
            head, buf = buf.split(b"\r\n\r\n", 1)
            line = head.split(b"\r\n")[0].decode("ascii", "replace")
            parts = line.split(" ")
            if len(parts) < 2 or not parts[1].startswith("/request.htm?"):
                conn.sendall(b"HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n")
                continue
            command = parts[1][len("/request.htm?"):]
            body = device.answer(command)
            if body is None:
                continue
            if command.startswith("d"):
                body += b"\n"
            out = b"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nTransfer-Encoding: chunked\r\n\r\n"
            for i in range(0, len(body), 1024):
                piece = body[i:i + 1024]
                out += b"%x\r\n" % len(piece) + piece + b"\r\n"
            conn.sendall(out + b"0\r\n\r\n")
    except OSError:
        pass
    finally:
        conn.close()


def listen(device, host, port):
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind((host, port))
    server.listen(8)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve_http, args=(device, conn), daemon=True).start()


def connect(device, address):
    host, port = address.rsplit(":", 1)
    while True:
        try:
            conn = socket.create_connection((host, int(port)), timeout=10)
            serve_http(device, conn)
        except OSError:
            pass
        time.sleep(5)


# ---- protocol 2: raw ASCII on a pseudo-terminal -------------------------------------------
def serve_serial(device, link):
    import tty
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    pending = b""
    while True:
        pending += os.read(master, 1024)
        while pending:
            c = pending[:1].decode("latin-1")
            size = 21 if c == "d" else 11 if c == "R" else 1
            if len(pending) < size:
                break
            command, pending = pending[:size].decode("latin-1"), pending[size:]
            body = device.answer(command)
            if body is None:
                continue
            if c == "d":
                body = b"+" + body + b"\r\n"
            else:
                body = body.replace(b"\n", b"\r\n")
            os.write(master, body.replace(b"\\", b"\\\\"))


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--host", default="127.0.0.1", help="loopback address to listen on")
    p.add_argument("--port", type=int, default=8080, help="TCP port for protocol 2n (0 = none)")
    p.add_argument("--connect", help="HOST:PORT of the program's listener (device-initiated mode)")
    p.add_argument("--serial", help="path of the COMn link to a pseudo-terminal speaking protocol 2")
    p.add_argument("--serial-number", type=int, default=123456)
    p.add_argument("--store-period", type=int, default=60, help="seconds between stored samples")
    p.add_argument("--history", type=int, default=120, help="samples already stored at start")
    p.add_argument("--lifetime", type=float, default=0, help="seconds until it stops (0 = never)")
    args = p.parse_args()
    device = Logger(args.serial_number, args.store_period, args.history)
    if args.port:
        threading.Thread(target=listen, args=(device, args.host, args.port), daemon=True).start()
    if args.connect:
        threading.Thread(target=connect, args=(device, args.connect), daemon=True).start()
    if args.serial:
        threading.Thread(target=serve_serial, args=(device, args.serial), daemon=True).start()
    print("device stand-in serial %d ready" % args.serial_number, flush=True)
    try:
        time.sleep(args.lifetime if args.lifetime > 0 else 10 ** 9)
    except KeyboardInterrupt:
        pass
    if args.serial and os.path.islink(args.serial):
        os.remove(args.serial)


if __name__ == "__main__":
    main()
