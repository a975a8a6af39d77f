#!/usr/bin/env python3
"""Stand-in for the RF power amplifier on its USB serial line (no amplifier is attached here).

It owns a pseudo-terminal, writes the terminal's path to the file named by its one argument, and
follows the line protocol the program speaks: "11" starts telemetry, "99" stops it, "21" switches to
OPERATE and "20" to STANDBY. While streaming it sends a power frame (forward W, reflected W, drain
current in tenths of an ampere) about every 50 ms and a status frame (temperature C, 0, 3, 0, 0,
operate, transmitting, fault, 0) about every 500 ms. Its readings come from its own state: only in
OPERATE does it transmit, in a repeating 4 s envelope; reflected power and drain current follow
forward power, and the temperature rises while it transmits and cools while it does not.
Usage: amplifier.py PATH_FILE   (Python 3 standard library only)
"""
import math
import os
import select
import sys
import time
import tty


class Amplifier:
    def __init__(self):
        self.streaming = False
        self.operate = False
        self.temperature = 30.0
        self.started = time.monotonic()

    def command(self, text):
        if text == "11":
            self.streaming = True
        elif text == "99":
            self.streaming = False
        elif text in ("21", "20"):
            self.operate = text == "21"

    def step(self, now, seconds):
        # In OPERATE it transmits for the first 2.5 s of every 4 s, with a speech-like envelope.
        phase = (now - self.started) % 4.0
        transmitting = self.operate and phase < 2.5
        forward = 0.0
        if transmitting:
            forward = 1200 * abs(math.sin(2 * math.pi * 1.3 * phase)) * (0.6 + 0.4 * math.sin(2 * math.pi * 0.37 * phase))
            self.temperature = min(70.0, self.temperature + 0.8 * seconds)
        else:
            self.temperature -= (self.temperature - 30.0) * 0.05 * seconds
        return forward, transmitting

    def power_frame(self, forward):
        return "%d,%d,%d\n" % (round(forward), round(forward * 0.012), round(forward * 0.3))

    def status_frame(self, transmitting):
        return "%d,0,3,0,0,%d,%d,0,0\n" % (round(self.temperature), self.operate, transmitting)


def main():
    master, slave = os.openpty()
    tty.setraw(slave)
    with open(sys.argv[1], "w") as path_file:
        path_file.write(os.ttyname(slave))
    amplifier = Amplifier()
    pending = b""
    last = next_power = next_status = time.monotonic()
    while True:
        readable, _, _ = select.select([master], [], [], max(0.0, next_power - time.monotonic()))
        if readable:
            pending += os.read(master, 1024)
            *lines, pending = pending.split(b"\n")
            for line in lines:
                amplifier.command(line.decode("ascii", "replace").strip())
        now = time.monotonic()
        if now < next_power:
            continue
        forward, transmitting = amplifier.step(now, now - last)
        last, next_power = now, now + 0.05
        if amplifier.streaming:
            out = amplifier.power_frame(forward)
            if now >= next_status:
                out += amplifier.status_frame(transmitting)
                next_status = now + 0.5
            os.write(master, out.encode("ascii"))


if __name__ == "__main__":
    main()
