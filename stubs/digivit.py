#!/usr/bin/env python3
# Stand-in for a digiVIT measuring unit (a device, not rebuilt): answers digiVitGui's UDP
# commands on port 55556 and prints each command it gets. Run by testnet.sh in a unit namespace;
# the argument is the interface whose address SEA moves.
import math
import socket
import subprocess
import sys


def checksum(text):
    return '%02X' % (~sum(text.encode('latin-1')) & 0xFF)


class Unit:
    def __init__(self, interface):
        self.interface = interface
        self.reading = 12000
        self.samples = None
        self.address = None

    def answer(self, command):
        words = command.split()
        if command == 'RXR':
            return 'digiVIT stand-in rev 1.0'
        if command == 'MD':
            self.reading += 17
            return str(self.reading)
        if command == 'MEK':
            return '%.1f' % (21.0 + self.reading % 50 / 10.0)
        if command == 'RUR':
            return '1000'
        if command == 'A':
            self.samples = [self.reading + round(1000 * math.sin(2 * math.pi * 8 * i / 512))
                            for i in range(512)]
            return 'OK'
        if words[:1] == ['MB'] and len(words) == 2 and self.samples and words[1].isdigit() \
                and int(words[1]) < 512:
            return str(self.samples[int(words[1])])
        if command == 'U COLORADO':
            return '2'
        if words[:1] == ['SEA'] and len(words) == 5:
            self.address = '.'.join(words[1:])
            return 'OK'
        if command == 'CF':
            return 'OK'
        return 'ERR ' + command

    # Takes the address that SEA gave, once its answer has gone out
    def move(self):
        if self.address:
            subprocess.run(['ip', 'addr', 'flush', 'dev', self.interface], check=True)
            subprocess.run(['ip', 'addr', 'add', self.address + '/24', 'dev', self.interface], check=True)
            self.address = None


def main():
    unit = Unit(sys.argv[1])
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1)
    sock.bind(('0.0.0.0', 55556))
    while True:
        data, sender = sock.recvfrom(2048)
        text = data.decode('latin-1')
        if len(text) < 5 or text[0] != '$' or text[-3] != '#' or text[-2:] != checksum(text[1:-3]):
            continue
        sequence, command = text[1], text[2:-3]
        print(command, flush=True)
        response = sequence + unit.answer(command)
        # NUL padding up to the 60-byte minimum that Ethernet hardware pads a frame to
        sock.sendto((response + '#' + checksum(response)).encode('latin-1').ljust(18, b'\0'), sender)
        unit.move()


if __name__ == '__main__':
    main()
