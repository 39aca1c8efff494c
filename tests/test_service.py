import time

from conftest import free_port, wait_for


def test_start_reads_settings_and_logs_connection_error(service):
    service.write_settings(("127.0.0.1,%d" % free_port(), "sa", "pw", "PROMO"))
    service.start()
    assert wait_for(lambda: service.log() and "Connect" in service.log())


def test_start_without_settings_starts_no_worker(service):
    service.start()
    time.sleep(4)
    assert service.process.poll() is None
    assert service.log() is None
