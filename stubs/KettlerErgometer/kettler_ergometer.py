#!/usr/bin/env python3
"""Stand-in for a serial Kettler ergometer (a device): answers the commands KettlerErgometer sends
on a pseudo-terminal. CM gives ACK, DB and ST a status line, "PW nnn" sets the target power and
gives a status line, anything else ERROR. A status line holds eight tab-separated fields: pulse,
cadence, speed (km/h * 10), distance (100 m), target power, energy (kJ), time (mm:ss) and actual
power; actual power and pulse follow the target power. Lines end with CR LF. Commands sent at
another baud rate than --baud go unheard, as on a real line. SIGUSR1 switches the ergometer off
(the port stays, nothing answers) and on again.

  python3 stubs/KettlerErgometer/kettler_ergometer.py [--link PATH] [--baud 9600] [--cadence 80]

It prints the port name (the --link path, else /dev/pts/N) and runs until stopped."""
import argparse, os, pty, select, signal, sys, termios, time, tty

args = argparse.ArgumentParser()
args.add_argument("--link", help="symlink to the pty, a port name that stays the same")
args.add_argument("--baud", type=int, default=9600)
args.add_argument("--cadence", type=int, default=80)
options = args.parse_args()

master, slave = pty.openpty()  # the slave stays open, so the master reads no EIO while the app is away
tty.setraw(slave)
port = os.ttyname(slave)
if options.link:
    if os.path.lexists(options.link):
        os.remove(options.link)
    os.symlink(port, options.link)
    port = options.link


def stop(*_):
    if options.link and os.path.islink(options.link):
        os.remove(options.link)
    sys.exit(0)


def switch(*_):
    global off
    off = not off


off = False
signal.signal(signal.SIGUSR1, switch)
signal.signal(signal.SIGTERM, stop)
signal.signal(signal.SIGINT, stop)
print(port, flush=True)

target, actual, pulse, seconds, meters, joules = 25, 0.0, 70.0, 0.0, 0.0, 0.0
last = time.monotonic()


def advance():
    """Moves the readings on by the time since the last command."""
    global actual, pulse, seconds, meters, joules, last
    now = time.monotonic()
    step, last = now - last, now
    pedalling = options.cadence > 0
    goal = target if pedalling else 0
    actual += (goal - actual) * min(1.0, step)  # half way in half a second, there in one
    pulse += (60 + goal * 0.4 - pulse) * min(1.0, step / 20)
    if pedalling:
        seconds += step
        meters += speed() / 3.6 * step
        joules += actual * step


def speed():
    return options.cadence * 0.35 if options.cadence > 0 else 0.0


def status():
    return "\t".join(str(x) for x in (round(pulse), options.cadence, round(speed() * 10), int(meters // 100), target,
                                      int(joules // 1000), "%02d:%02d" % divmod(int(seconds), 60), round(actual)))


def answer(command):
    global target
    advance()
    if command == "CM":
        return "ACK"
    if command in ("DB", "ST"):
        return status()
    if command.startswith("PW") and command[2:].strip().isdigit():
        target = int(command[2:])
        return status()
    return "ERROR"


buffer = b""
while True:
    if not select.select([master], [], [], 1)[0]:
        continue
    buffer += os.read(master, 1024)
    # A line at another rate than the device's arrives as noise and gets no answer.
    heard = termios.tcgetattr(slave)[4] == getattr(termios, "B%d" % options.baud)
    while b"\n" in buffer:
        line, buffer = buffer.split(b"\n", 1)
        if heard and not off:
            os.write(master, (answer(line.decode("ascii", "replace").strip()) + "\r\n").encode())
