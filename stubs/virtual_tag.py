#!/usr/bin/env python3
"""Stand-in for an NFC Type 2 tag on a reader: python3 virtual_tag.py PORT IMAGE.

Connects to localhost:PORT (vpcd's or the uFCoder stand-in's tag port) once it listens, and answers
from IMAGE, the tag's memory, made as a new NTAG213 when missing and saved on each write."""
import os
import socket
import sys
import time

OK, REFUSED = b'\x90\x00', b'\x63\x00'
authenticated = False


def new_ntag213():
    uid = b'\x04' + os.urandom(6)
    memory = bytearray(180)
    memory[0:3], memory[3] = uid[0:3], 0x88 ^ uid[0] ^ uid[1] ^ uid[2]
    memory[4:8], memory[8] = uid[3:7], uid[3] ^ uid[4] ^ uid[5] ^ uid[6]
    memory[12:19] = b'\xE1\x10\x12\x00\x03\x00\xFE'
    memory[-13] = 0xFF  # AUTH0
    memory[-8:-4] = b'\xFF\xFF\xFF\xFF'  # PWD
    return memory


def answer(memory, apdu):
    global authenticated
    size, page = len(memory), apdu[2] << 8 | apdu[3]
    auth0 = memory[size - 13]
    if apdu[:4] == b'\xFF\xCA\x00\x00':
        return memory[0:3] + memory[4:8] + OK
    if apdu[:2] == b'\xFF\xB0' and len(apdu) == 5:
        end = min(page * 4 + (apdu[4] or 256), size)
        protected = not authenticated and memory[size - 12] & 0x80 and end > auth0 * 4
        return REFUSED if page * 4 >= size or protected else memory[page * 4:end] + OK
    if apdu[:2] == b'\xFF\xD6' and len(apdu) == 9:
        locked = memory[10] == memory[11] == 0xFF and 3 <= page <= 15
        if page < 2 or page * 4 >= size or locked or (not authenticated and page >= auth0):
            return REFUSED
        if page == 2:
            memory[10] |= apdu[7]
            memory[11] |= apdu[8]
        else:
            memory[page * 4:page * 4 + 4] = apdu[5:9]
        with open(sys.argv[2], 'wb') as image:
            image.write(memory)
        return OK
    if apdu[:8] == b'\xFF\x00\x00\x00\x07\xD4\x42\x1B' and apdu[8:12] == memory[size - 8:size - 4]:
        authenticated = True
        return b'\xD5\x43\x00' + memory[size - 4:size - 2] + OK
    return REFUSED


def receive(connection, length):
    data = b''
    while len(data) < length:
        data += connection.recv(length - len(data)) or sys.exit(0)
    return data


def main():
    global authenticated
    if not os.path.exists(sys.argv[2]):
        with open(sys.argv[2], 'wb') as image:
            image.write(new_ntag213())
    with open(sys.argv[2], 'rb') as image:
        memory = bytearray(image.read())
    while True:
        try:
            connection = socket.create_connection(('localhost', int(sys.argv[1])))
            break
        except OSError:
            time.sleep(0.1)
    while True:
        frame = receive(connection, int.from_bytes(receive(connection, 2), 'big'))
        reply = None
        if len(frame) > 1:
            reply = answer(memory, frame)
        elif frame[0] in (0, 2):  # power off, reset
            authenticated = False
        elif frame[0] == 4:  # ATR
            reply = bytes.fromhex('3B8F8001804F0CA0000003060300030000000068')
        if reply is not None:
            connection.sendall(len(reply).to_bytes(2, 'big') + reply)


if __name__ == '__main__':
    main()
