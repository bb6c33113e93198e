#!/usr/bin/env python3
# Stand-in for the ArchivePro update site (https://updates.example/), which cannot be reached here.
# It publishes one built application folder as an update and serves it on 127.0.0.1 only.
#
#   python3 stubs/update-site/serve.py APP_FOLDER VERSION PORT [--site DIR] [--notes TEXT]
#
# APP_FOLDER is a `dotnet publish` output (it holds the "ArchivePro" executable). The script writes
# into DIR (default: a temporary folder) the package ArchivePro-VERSION-KEY.tar.gz and a version.json
# whose files block carries this machine's platform key (computed like Updater.PlatformKey) with a
# relative url, its sha256 and size, then serves DIR with http.server. Point the program at it with
# ARCHIVEPRO_UPDATE_SITE=http://127.0.0.1:PORT/ (and ARCHIVEPRO_UPDATE_INTERVAL=5 for a quick check).
import argparse
import datetime
import functools
import hashlib
import http.server
import json
import os
import platform
import sys
import tarfile
import tempfile


def platform_key():
    # Same rule as Updater.PlatformKey: windows-/mac-/linux- followed by arm64 or x64.
    system = sys.platform
    prefix = "windows-" if system.startswith("win") else "mac-" if system == "darwin" else "linux-"
    arch = "arm64" if platform.machine().lower() in ("arm64", "aarch64") else "x64"
    return prefix + arch


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the ArchivePro update site.")
    ap.add_argument("app", help="built application folder (holds the ArchivePro executable)")
    ap.add_argument("version", help="version to announce, e.g. 1.0.1")
    ap.add_argument("port", type=int)
    ap.add_argument("--site", help="folder to write the site into (default: a temporary folder)")
    ap.add_argument("--notes", default=None, help="release notes (French)")
    a = ap.parse_args()

    app = os.path.abspath(a.app)
    if not os.path.isfile(os.path.join(app, "ArchivePro")):
        sys.exit(f"{app} does not hold an ArchivePro executable")
    site = os.path.abspath(a.site or tempfile.mkdtemp(prefix="archivepro-site-"))
    os.makedirs(site, exist_ok=True)

    key = platform_key()
    name = f"ArchivePro-{a.version}-{key}.tar.gz"
    pkg = os.path.join(site, name)
    # The tree holds ArchivePro/ArchivePro beside the rest of the application's files.
    with tarfile.open(pkg, "w:gz") as t:
        t.add(app, arcname="ArchivePro")
    with open(pkg, "rb") as f:
        sha = hashlib.sha256(f.read()).hexdigest()

    feed = {
        "version": a.version,
        "date": datetime.date.today().isoformat(),
        "notes": a.notes or f"Version {a.version} (site de test local).",
        "notes_i18n": {
            "fr": a.notes or f"Version {a.version} (site de test local).",
            "en": f"Version {a.version} (local test site).",
        },
        "files": {key: {"url": name, "sha256": sha, "size": os.path.getsize(pkg)}},
    }
    with open(os.path.join(site, "version.json"), "w", encoding="utf-8") as f:
        json.dump(feed, f, ensure_ascii=False, indent=2)

    print(f"site: {site}\npackage: {name} ({feed['files'][key]['size']} bytes, sha256 {sha})", flush=True)
    print(f"serving on http://127.0.0.1:{a.port}/  (Ctrl+C to stop)", flush=True)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=site)
    with http.server.ThreadingHTTPServer(("127.0.0.1", a.port), handler) as s:
        try:
            s.serve_forever()
        except KeyboardInterrupt:
            pass


if __name__ == "__main__":
    main()
