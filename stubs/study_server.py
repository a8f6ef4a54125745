#!/usr/bin/env python3
"""Stand-in for the study web service that RemoteStudy asks, which can't be had.

Listens on 127.0.0.1 at the port given (0: a free one) and prints the port it took.
GET .../SelectStudies?where=<clause> answers the rows of studies/studies.csv that the where
clause selects, as XML ArrayOfStudyObject; any other GET serves the file of that name in
studies/, where the study caches that the rows' LOCATION names lie.
"""
import csv
import http.server
import os
import sqlite3
import sys
import urllib.parse
from xml.sax.saxutils import escape

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "studies")

with open(os.path.join(DATA, "studies.csv"), newline="") as f:
    rows = list(csv.reader(f))
COLUMNS = rows[0]
db = sqlite3.connect(":memory:", check_same_thread=False)
db.execute("CREATE TABLE STUDY (%s)" % ", ".join(c + " INTEGER" * (c == "SEQ_NO") for c in COLUMNS))
db.executemany("INSERT INTO STUDY VALUES (%s)" % ", ".join("?" * len(COLUMNS)), rows[1:])


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, content_type, body):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path.endswith("/SelectStudies"):
            where = urllib.parse.parse_qs(url.query, keep_blank_values=True).get("where", [""])[0]
            try:
                # The where clause is given SQL and goes into the query as it comes.
                found = db.execute("SELECT * FROM STUDY WHERE %s" % where).fetchall()
            except sqlite3.Error as e:
                return self.send_error(500, str(e))
            xml = ['<?xml version="1.0" encoding="utf-8"?>',
                   '<ArrayOfStudyObject xmlns="http://dicom.example/">']
            for row in found:
                xml.append("<StudyObject>%s</StudyObject>" % "".join(
                    "<%s>%s</%s>" % (c, escape(str(v)), c) for c, v in zip(COLUMNS, row)))
            xml.append("</ArrayOfStudyObject>")
            return self.reply("text/xml; charset=utf-8", "\n".join(xml).encode("utf-8"))
        path = os.path.join(DATA, os.path.basename(url.path))
        if not os.path.isfile(path):
            return self.send_error(404)
        with open(path, "rb") as f:
            self.reply("application/octet-stream", f.read())


server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
