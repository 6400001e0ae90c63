#!/usr/bin/env python3
# Stand-in for the release download server named in src/Release.cs, which can't be reached here.
# Usage: release-server.py ROOT COMMAND [ARG...]
# Serves the files under ROOT over TLS on 127.0.0.1, as an https server and as the proxy that
# COMMAND reaches it through (http_proxy), with a self-signed certificate for download.example and
# localhost that Mono trusts for this run alone. Exits with COMMAND's exit code.
import os, shutil, socket, ssl, subprocess, sys, tempfile, threading, urllib.parse


def serve(connection, context, root):
    try:
        if connection.recv(8, socket.MSG_PEEK).startswith(b"CONNECT "):
            head = b""
            while b"\r\n\r\n" not in head:
                data = connection.recv(4096)
                if not data:
                    return
                head += data
            connection.sendall(b"HTTP/1.1 200 Connection established\r\n\r\n")
        with context.wrap_socket(connection, server_side=True) as tls, tls.makefile("rb") as reader:
            request = reader.readline().decode("latin-1").split() + ["", ""]
            while reader.readline() not in (b"\r\n", b"\n", b""):
                pass
            target = request[1] if request[0] == "GET" else ""
            path = os.path.join(root, urllib.parse.unquote(target.split("?")[0]).lstrip("/"))
            if not os.path.isfile(path):
                tls.sendall(b"HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")
                return
            with open(path, "rb") as package:
                tls.sendall(b"HTTP/1.1 200 OK\r\nContent-Length: %d\r\nConnection: close\r\n\r\n" % os.path.getsize(path))
                for chunk in iter(lambda: package.read(65536), b""):
                    tls.sendall(chunk)
    except OSError:
        pass
    finally:
        connection.close()


def main():
    root, command = os.path.abspath(sys.argv[1]), sys.argv[2:]
    folder = tempfile.mkdtemp()
    try:
        cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
                        "-keyout", key, "-out", cert, "-subj", "/CN=download.example",
                        "-addext", "subjectAltName=DNS:download.example,DNS:localhost"],
                       check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        env = dict(os.environ, XDG_CONFIG_HOME=folder)
        subprocess.run(["cert-sync", "--user", cert], env=env, check=True, stdout=subprocess.DEVNULL)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)
        listener = socket.create_server(("127.0.0.1", 0))
        port = listener.getsockname()[1]

        def accept():
            while True:
                connection, _ = listener.accept()
                threading.Thread(target=serve, args=(connection, context, root), daemon=True).start()

        threading.Thread(target=accept, daemon=True).start()
        env.update(http_proxy="http://127.0.0.1:%d" % port, RELEASE_SERVER_ROOT=root, RELEASE_SERVER_PORT=str(port))
        return subprocess.call(command, env=env)
    finally:
        shutil.rmtree(folder, ignore_errors=True)


if __name__ == "__main__":
    sys.exit(main())
