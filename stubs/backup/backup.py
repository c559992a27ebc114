#!/usr/bin/env python3
"""Stand-in for the "backup" service (not the real one). When the API writes the ".demande" marker into BACKUP_DIR
(Backups:Path), it writes an encrypted pg_dump "melvavel-<UTC time>.dump.enc" (openssl AES-256-CBC, PBKDF2, password
from BACKUP_KEY) and "etat.json" {lastSuccess, lastError, lastErrorAt}, then removes the marker.

Start:  BACKUP_DIR=/path/to/backups BACKUP_KEY=secret DATABASE_URL=postgresql://melvavel:melvavel@localhost/melvavel \
        python3 stubs/backup/backup.py [--once]
Restore: openssl enc -d -aes-256-cbc -pbkdf2 -pass env:BACKUP_KEY -in FILE | pg_restore -d DATABASE
"""
import json, os, subprocess, sys, time
from datetime import datetime, timezone

folder, database = os.environ["BACKUP_DIR"], os.environ["DATABASE_URL"]
os.environ["BACKUP_KEY"]  # required: openssl reads it
marker, state_file = os.path.join(folder, ".demande"), os.path.join(folder, "etat.json")

while True:
    if os.path.exists(marker):
        now = datetime.now(timezone.utc)
        target = os.path.join(folder, now.strftime("melvavel-%Y%m%d-%H%M%S.dump.enc"))
        dump = subprocess.run(["pg_dump", "-Fc", "-d", database], capture_output=True)
        error = dump.stderr if dump.returncode else None
        if error is None:
            enc = subprocess.run(["openssl", "enc", "-aes-256-cbc", "-pbkdf2", "-salt", "-pass", "env:BACKUP_KEY",
                                  "-out", target + ".part"], input=dump.stdout, capture_output=True)
            error = enc.stderr if enc.returncode else None
        try:
            state = json.load(open(state_file))
        except (OSError, ValueError):
            state = {}
        if error is None:
            os.replace(target + ".part", target)
            state.update(lastSuccess=now.isoformat(), lastError="")
        else:
            if os.path.exists(target + ".part"):
                os.remove(target + ".part")
            state.update(lastError=error.decode(errors="replace").strip()[:300], lastErrorAt=now.isoformat())
        with open(state_file, "w") as f:
            json.dump(state, f)
        os.remove(marker)
    if "--once" in sys.argv:
        break
    time.sleep(2)
