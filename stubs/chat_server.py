# Stand-in for the chat server, which is not on this machine. Listens on 127.0.0.1:10600,
# greets each client with a chat packet (function 0x40) in the layout Network.GameRecv reads,
# and sends each packet a client sends (framed as Packet writes it) to all clients as a chat packet.
import socket
import struct
import threading

counters = {}  # client socket -> its next packet counter
lock = threading.Lock()


def send_chat(client, text):
    payload = b"\x00\x40" + text
    with lock:
        counter = counters[client]
        counters[client] = (counter + 1) & 0xFFFF
        header = struct.pack("<h", 6939) + struct.pack(">HH4x", len(payload) - 2, counter)
        client.sendall(header + payload + b"\x00\x00")


def serve(client):
    with lock:
        counters[client] = 0
    reader = client.makefile("rb")
    try:
        send_chat(client, b"Welcome to the chat server stand-in.")
        while True:
            head = reader.read(2)
            if len(head) < 2:
                break
            length = struct.unpack(">H", head)[0]
            payload = reader.read(length + 3)[1:length + 1]
            for other in list(counters):
                send_chat(other, payload)
    except OSError:
        pass
    finally:
        with lock:
            del counters[client]
        client.close()


server = socket.create_server(("127.0.0.1", 10600))
while True:
    connection, _ = server.accept()
    threading.Thread(target=serve, args=(connection,), daemon=True).start()
