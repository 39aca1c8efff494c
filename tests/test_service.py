import datetime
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


def expected_calls(db):
    return {(p, datetime.date.today().year, "sa", 0 if t == 0 else 1) for p, t in db.execute("SELECT * FROM TP_PROMOZIONI_TESTE")}


def test_prepares_each_promotion_of_each_company(service, sqlserver):
    first, first_db = sqlserver.database("A")
    second, second_db = sqlserver.database("B", "INSERT INTO TP_PROMOZIONI_TESTE VALUES (7, -1);")
    service.write_settings(first, second)
    service.start()
    for db in (first_db, second_db):
        assert wait_for(lambda: set(db.execute("SELECT * FROM TP_PROMOZIONI_ARTICOLI")) == expected_calls(db))
    assert service.log() == ""


def test_failures_are_logged_and_the_work_goes_on(service, sqlserver):
    company, _ = sqlserver.database("A")
    second, db = sqlserver.database("B", """CREATE TRIGGER REJECT BEFORE INSERT ON TP_PROMOZIONI_ARTICOLI
        WHEN NEW.PPROMO = 2 BEGIN SELECT RAISE(ABORT, 'promotion 2 rejected'); END;""")
    service.write_settings(company[:2] + ("wrong",) + company[3:], second)
    service.start()
    assert wait_for(lambda: set(db.execute("SELECT PPROMO FROM TP_PROMOZIONI_ARTICOLI")) == {(1,), (3,)})
    assert "Login failed for user 'sa'." in service.log()
    assert "promotion 2 rejected" in service.log()


def test_stop_ends_the_worker_and_the_service(service, sqlserver):
    company, db = sqlserver.database("A")
    service.write_settings(company)
    service.start()
    calls = lambda: db.execute("SELECT COUNT(*) FROM TP_PROMOZIONI_ARTICOLI").fetchone()[0]
    assert wait_for(lambda: calls() > 0)
    service.stop()
    assert wait_for(lambda: service.process.poll() is not None, 10)
    log, count = service.log(), calls()
    time.sleep(3)
    assert (service.log(), calls()) == (log, count)
