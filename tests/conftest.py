"""Runs the built service as the README does: mono-service.exe from a copy of the output folder."""
import datetime
import os
import shutil
import signal
import socket
import sqlite3
import subprocess
import sys
import time

import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
OUTPUT = os.path.join(ROOT, "bin", "Release", "net48")


def wait_for(check, seconds=30):
    end = time.time() + seconds
    while not check() and time.time() < end:
        time.sleep(0.2)
    return check()


def connectable(port):
    try:
        socket.create_connection(("127.0.0.1", port), 1).close()
        return True
    except OSError:
        return False


def free_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


class Service:
    def __init__(self, folder):
        self.folder = folder
        self.lock = os.path.join(folder, "MetPPromo.lock")
        self.process = None

    def write_settings(self, *companies):
        """Each company is (server, user, password, database), after a comment, as users write it."""
        rows = "".join('<!-- company -->\n<Azienda server="%s" user="%s" password="%s" database="%s" />' % c
                       for c in companies)
        with open(os.path.join(self.folder, "MetPPromo.xml"), "w") as f:
            f.write('<?xml version="1.0" encoding="utf-8"?>\n<MetPPromo>\n%s\n</MetPPromo>' % rows)

    def log(self):
        today = datetime.date.today()
        path = os.path.join(self.folder, "%d%d%d.log" % (today.year, today.month, today.day))
        return open(path).read() if os.path.exists(path) else None

    def start(self):
        command = ["mono", os.path.join(self.folder, "mono-service.exe"), "-l:" + self.lock,
                   os.path.join(self.folder, "MetPPromo.exe")]
        self.process = subprocess.Popen(command, env=dict(os.environ, MONO_IOMAP="all"),
                                        stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL)
        assert wait_for(lambda: os.path.exists(self.lock) and open(self.lock).read().strip())

    def stop(self):
        os.kill(int(open(self.lock).read()), signal.SIGTERM)


@pytest.fixture
def service(tmp_path):
    folder = str(tmp_path / "service")
    shutil.copytree(OUTPUT, folder, ignore=shutil.ignore_patterns("MetPPromo.xml", "*.log", "*.lock"))
    svc = Service(folder)
    yield svc
    if svc.process and svc.process.poll() is None:
        svc.process.kill()
        svc.process.wait()


class SqlServer:
    def __init__(self, folder, port):
        self.folder, self.port = folder, port

    def database(self, name, sql=""):
        """Makes the database from the demo script, then runs sql; returns its company and connection."""
        db = sqlite3.connect(os.path.join(self.folder, name + ".db"), isolation_level=None)
        db.executescript(open(os.path.join(ROOT, "stubs", "PROMO.sql")).read() + sql)
        return ("127.0.0.1,%d" % self.port, "sa", "MetPPromo", name), db


@pytest.fixture
def sqlserver(tmp_path):
    folder, port = str(tmp_path), free_port()
    process = subprocess.Popen([sys.executable, os.path.join(ROOT, "stubs", "sqlserver.py"), str(port),
                                "sa", "MetPPromo", folder])
    assert wait_for(lambda: connectable(port))
    yield SqlServer(folder, port)
    process.kill()
    process.wait()
