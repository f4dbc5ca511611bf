import sqlite3, subprocess, sys
from pathlib import Path

ROOT = Path(__file__).resolve().parent.parent


def reset(tmp_path, branches):
    db = sqlite3.connect(tmp_path / 'call center.db')
    db.executescript((ROOT / 'src/schema.sql').read_text())
    db.executemany('insert into tbl_branch (branch_id, last_oid, last_cid) values (?, ?, ?)', branches)
    db.commit()
    server = subprocess.Popen([sys.executable, ROOT / 'stubs/sqlserver.py', tmp_path / 'call center.db'],
                              stdout=subprocess.PIPE, text=True)
    try:
        server.stdout.readline()
        program = subprocess.run(['dotnet', ROOT / 'src/bin/Debug/net10.0/resetRecord.dll'],
                                 capture_output=True, text=True, timeout=60)
    finally:
        server.kill()
        server.wait()
    rows = db.execute('select branch_id, last_oid, last_cid, updated is not null, updated2 is not null'
                      ' from tbl_branch order by branch_id').fetchall()
    return program, rows


def test_rounds_every_branch_down_to_the_thousand(tmp_path):
    program, rows = reset(tmp_path, [(1, 12345, 2999), (2, 999, -1500), (3, 5000, 1001)])
    assert program.returncode == 0, program.stderr
    assert program.stdout.startswith('Resetting the Wallboard records...')
    assert rows == [(1, 12000, 2000, 1, 1), (2, 0, -1000, 1, 1), (3, 5000, 1000, 1, 1)]


def test_missing_branch_and_null_value_are_skipped(tmp_path):
    program, rows = reset(tmp_path, [(1, 12345, None), (3, 5000, 1001)])
    assert program.returncode == 0, program.stderr
    assert rows == [(1, 12000, None, 1, 0), (3, 5000, 1000, 1, 1)]


def test_empty_table_resets_nothing(tmp_path):
    program, rows = reset(tmp_path, [])
    assert program.returncode == 0, program.stderr
