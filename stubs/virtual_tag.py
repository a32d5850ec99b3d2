#!/usr/bin/env python3
"""Stand-in for an NFC Type 2 tag (NTAG213/215/216) laid on a reader: python3 virtual_tag.py PORT IMAGE.

Connects to localhost:PORT as vpcd's virtual card (or as the tag of the uFCoder stand-in), trying
until the port listens, and answers the reader's pseudo-APDUs from IMAGE, the tag's whole memory;
each accepted write is saved to IMAGE. A missing IMAGE is made as a new NTAG213. Ending the process
takes the tag off the reader."""
import os
import socket
import sys
import time

ATR = bytes.fromhex('3B8F8001804F0CA0000003060300030000000068')
OK, REFUSED = b'\x90\x00', b'\x63\x00'


def new_ntag213():
    uid = b'\x04' + os.urandom(6)
    memory = bytearray(180)
    memory[0:3], memory[3] = uid[0:3], 0x88 ^ uid[0] ^ uid[1] ^ uid[2]
    memory[4:8], memory[8] = uid[3:7], uid[3] ^ uid[4] ^ uid[5] ^ uid[6]
    memory[12:19] = b'\xE1\x10\x12\x00\x03\x00\xFE'
    memory[-13] = 0xFF  # AUTH0
    memory[-8:-4] = b'\xFF\xFF\xFF\xFF'  # PWD
    return memory


class Tag:
    def __init__(self, path):
        self.path = path
        if os.path.exists(path):
            with open(path, 'rb') as image:
                self.memory = bytearray(image.read())
        else:
            self.memory = new_ntag213()
            self.save()
        self.authenticated = False

    def save(self):
        with open(self.path, 'wb') as image:
            image.write(self.memory)

    def answer(self, apdu):
        memory, size = self.memory, len(self.memory)
        auth0 = memory[size - 13]
        guarded = not self.authenticated
        page = apdu[2] << 8 | apdu[3]
        if apdu[:4] == b'\xFF\xCA\x00\x00':
            return bytes(memory[0:3] + memory[4:8]) + OK
        if apdu[:2] == b'\xFF\xB0' and len(apdu) == 5:
            end = min(page * 4 + (apdu[4] or 256), size)
            protected = guarded and memory[size - 12] & 0x80 and end > auth0 * 4
            return REFUSED if page * 4 >= size or protected else bytes(memory[page * 4:end]) + OK
        if apdu[:2] == b'\xFF\xD6' and apdu[4:5] == b'\x04' and len(apdu) == 9:
            locked = memory[10] == memory[11] == 0xFF
            if page < 2 or page * 4 >= size or (locked and page <= 15 and page >= 3) or (guarded and page >= auth0):
                return REFUSED
            if page == 2:
                memory[10] |= apdu[7]
                memory[11] |= apdu[8]
            else:
                memory[page * 4:page * 4 + 4] = apdu[5:9]
            self.save()
            return OK
        if apdu[:8] == b'\xFF\x00\x00\x00\x07\xD4\x42\x1B' and len(apdu) >= 12:
            if apdu[8:12] != memory[size - 8:size - 4]:
                return REFUSED
            self.authenticated = True
            return b'\xD5\x43\x00' + bytes(memory[size - 4:size - 2]) + OK
        return REFUSED


def receive(connection, length):
    data = b''
    while len(data) < length:
        chunk = connection.recv(length - len(data))
        if not chunk:
            sys.exit(0)
        data += chunk
    return data


def main():
    port, tag = int(sys.argv[1]), Tag(sys.argv[2])
    while True:
        try:
            connection = socket.create_connection(('localhost', port))
            break
        except OSError:
            time.sleep(0.1)
    while True:
        frame = receive(connection, int.from_bytes(receive(connection, 2), 'big'))
        if len(frame) == 1:
            if frame[0] in (0, 2):  # power off, reset
                tag.authenticated = False
            reply = ATR if frame[0] == 4 else None
        else:
            reply = tag.answer(frame)
        if reply is not None:
            connection.sendall(len(reply).to_bytes(2, 'big') + reply)


if __name__ == '__main__':
    main()
