#!/usr/bin/env python3
"""Stand-in for the dangerous-operation logging API, a server that can't be had here.

Listens on the address of DangerousOperateLog_APIURL in the given Config.ini and takes the form POST
that DangerousOperateHelper sends. It rebuilds the signed text from the posted fields (every field but
sign as name=value, in ordinal order, joined with "&", then "|||" and DangerousOperateLog_API_Key),
accepts the report only when the MD5 of that text equals the posted sign, and appends each accepted
report to the record file as one line of JSON.

    python3 stubs/log_api.py --config src/Config.ini --record reports.log
"""
import argparse
import configparser
import hashlib
import http.server
import json
import urllib.parse


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--config", required=True, help="the Config.ini that the site reads")
    parser.add_argument("--record", required=True, help="file that gets a line for each accepted report")
    args = parser.parse_args()
    config = configparser.ConfigParser(interpolation=None)
    config.read(args.config, encoding="utf-8")
    url = urllib.parse.urlsplit(config["System"]["DangerousOperateLog_APIURL"])
    key = config["System"]["DangerousOperateLog_API_Key"]

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_POST(self):
            body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
            fields = dict(urllib.parse.parse_qsl(body, keep_blank_values=True, encoding="utf-8"))
            signed = "&".join(sorted("%s=%s" % (k, v) for k, v in fields.items() if k != "sign")) + "|||" + key
            accepted = self.path == url.path and hashlib.md5(signed.encode("utf-8")).hexdigest() == fields.get("sign")
            if accepted:
                with open(args.record, "a", encoding="utf-8") as record:
                    record.write(json.dumps(fields, ensure_ascii=False) + "\n")
            self.send_response(200 if accepted else 403)
            self.end_headers()
            self.wfile.write(b"ok" if accepted else b"rejected")

    server = http.server.ThreadingHTTPServer((url.hostname, url.port or 80), Handler)
    print("logging API stand-in on %s, recording to %s" % (url.geturl(), args.record), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
