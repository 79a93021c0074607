# Stand-in for the EES trade server: answers heartbeats and logons from the users on its command line.
import socketserver, struct, sys

users = {user: (password, *map(int, numbers)) for user, password, *numbers in (arg.split(':') for arg in sys.argv[2:])}


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        while len(head := self.rfile.read(12)) == 12:
            kind, _, length = struct.unpack('<iiI', head)
            body = self.rfile.read(length).decode().split('\0')
            if kind == 0:
                self.reply(0, b'')
            elif kind == 1:
                entry = users.get(body[0])
                if entry and entry[0] == body[1]:
                    self.reply(2, struct.pack('<iIqII', 0, *entry[1:]))
                else:
                    self.reply(2, struct.pack('<i20x', 1))
            elif kind == 5:
                return

    def reply(self, kind, body):
        self.request.sendall(struct.pack('<iiI', kind, 0, len(body)) + body)


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
