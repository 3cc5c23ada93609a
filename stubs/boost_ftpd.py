#!/usr/bin/python3
"""Stand-in for a console's FTP server with the boost-mode extension, which can't be had here.

It is pyftpdlib (Debian's python3-pyftpdlib) plus the SITE BOOST commands as FTPConnection speaks
them:
  SITE BOOST SUPPORTED                 -> 226
  SITE BOOST START DOWNLOAD|UPLOAD n   -> 226, then n queue lines "D,path" or "F,name,size";
                                          then "226 BOOST PORT <port> open" names a data port.
On that port it sends the queued files' bytes in queue order (download), or writes the bytes it
receives into the named folders (upload); after the last file it answers 226 on the control
connection.

Usage: /usr/bin/python3 boost_ftpd.py -i 127.0.0.1 -p PORT -u USER -P PASS -d DIR [-w]
"""
import argparse
import os
import posixpath
import socket

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import ThreadedFTPServer


class BoostHandler(FTPHandler):
    proto_cmds = dict(FTPHandler.proto_cmds)
    proto_cmds['SITE BOOST'] = dict(
        perm=None, auth=True, arg=True,
        help='Syntax: SITE BOOST SUPPORTED | START DOWNLOAD|UPLOAD <count>.')
    boost_expected = 0

    def ftp_SITE_BOOST(self, line):
        words = line.upper().split()
        if words == ['SUPPORTED']:
            self.respond('226 Boost mode supported.')
        elif (len(words) == 3 and words[0] == 'START'
              and words[1] in ('DOWNLOAD', 'UPLOAD') and words[2].isdigit()):
            self.boost_upload = words[1] == 'UPLOAD'
            self.boost_expected = int(words[2])
            self.boost_queue = []
            self.respond('226 Send the queue.')
            if self.boost_expected == 0:
                self.boost_transfer()
        else:
            self.respond('501 Unknown SITE BOOST command.')

    def found_terminator(self):
        # While a queue is being sent, each line is a queue entry, not a command.
        if not self.boost_expected:
            return FTPHandler.found_terminator(self)
        line = self.decode(b''.join(self._in_buffer))
        self._in_buffer = []
        self._in_buffer_len = 0
        self.boost_queue.append(line.split(','))
        self.boost_expected -= 1
        if not self.boost_expected:
            self.boost_transfer()

    def boost_transfer(self):
        listener = socket.socket()
        listener.bind((self.socket.getsockname()[0], 0))
        listener.listen(1)
        listener.settimeout(30)
        self.respond('226 BOOST PORT %d open' % listener.getsockname()[1])
        data = listener.accept()[0]
        listener.close()
        data.settimeout(30)
        folder = self.fs.cwd
        try:
            for entry in self.boost_queue:
                if entry[0] == 'D':
                    folder = entry[1]
                    if self.boost_upload:
                        os.makedirs(self.fs.ftp2fs(folder), exist_ok=True)
                    continue
                path = self.fs.ftp2fs(posixpath.join(folder, entry[1]))
                if self.boost_upload:
                    self.receive_file(data, path, int(entry[2]))
                else:
                    with open(path, 'rb') as f:
                        data.sendall(f.read())
        finally:
            data.close()
        self.respond('226 Boost transfer complete.')

    @staticmethod
    def receive_file(data, path, size):
        with open(path, 'wb') as f:
            while size > 0:
                chunk = data.recv(min(size, 65536))
                if not chunk:
                    raise IOError('data connection closed early')
                f.write(chunk)
                size -= len(chunk)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('-i', '--interface', default='127.0.0.1')
    parser.add_argument('-p', '--port', type=int, required=True)
    parser.add_argument('-u', '--username', required=True)
    parser.add_argument('-P', '--password', required=True)
    parser.add_argument('-d', '--directory', required=True)
    parser.add_argument('-w', '--write', action='store_true', help='always on; as pyftpdlib takes it')
    args = parser.parse_args()
    authorizer = DummyAuthorizer()
    authorizer.add_user(args.username, args.password, args.directory, perm='elradfmwMT')
    BoostHandler.authorizer = authorizer
    ThreadedFTPServer((args.interface, args.port), BoostHandler).serve_forever()


if __name__ == '__main__':
    main()
