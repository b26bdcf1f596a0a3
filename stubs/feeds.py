#!/usr/bin/env python3
"""Stand-in for the two rate feeds: an HTTP proxy that answers for api.nbp.pl (daily tables A
and B) and, through CONNECT and TLS, for api.galvedex.example (monthly rates per EUR).
Rates follow a fixed rule from currency code and date; nothing is canned.
Usage: feeds.py PORT CERT KEY"""
import datetime, math, socketserver, ssl, sys, urllib.parse
from http.server import BaseHTTPRequestHandler

# NBP tables: code -> mid rate in PLN
TABLE_A = {"USD": 3.95, "EUR": 4.32, "CHF": 4.55, "GBP": 5.05, "CZK": 0.175, "DKK": 0.58,
           "NOK": 0.37, "SEK": 0.38, "HUF": 0.0112, "BGN": 2.21, "RON": 0.87, "TRY": 0.13,
           "UAH": 0.105, "INR": 0.048, "HRK": 0.57, "LTL": 1.25, "RUB": 0.044}
TABLE_B = {"ALL": 0.041, "AOA": 0.0047, "BAM": 2.21, "BYN": 1.21, "GEL": 1.46, "KGS": 0.045,
           "KZT": 0.0086, "MDL": 0.22, "MKD": 0.07, "RSD": 0.0369}
# Monthly feed: units of the currency per one EUR
PER_EUR = {"PLN": 4.32, "BGN": 1.9558, "CZK": 24.7, "DKK": 7.46, "HRK": 7.53, "LTL": 3.4528,
           "HUF": 385.0, "RON": 4.97, "SEK": 11.4, "GBP": 0.86, "NOK": 11.6, "ISK": 150.0,
           "CHF": 0.95, "USD": 1.09}


def rate(base, code, day):
    """The base rate moved by up to 2% along a curve fixed by the code and the day."""
    phase = sum(ord(c) for c in code)
    return round(base * (1 + 0.02 * math.sin(day.toordinal() / 7.0 + phase)), 6)


def nbp_tables(table, start, end):
    rates = TABLE_A if table == "A" else TABLE_B
    published = (lambda d: d.weekday() < 5) if table == "A" else (lambda d: d.weekday() == 2)
    out, day = [], start
    while day <= end:
        if published(day):
            number = sum(1 for n in range((day - datetime.date(day.year, 1, 1)).days + 1)
                         if published(datetime.date(day.year, 1, 1) + datetime.timedelta(n)))
            rows = "".join("<Rate><Currency>%s</Currency><Code>%s</Code><Mid>%s</Mid></Rate>"
                           % (code.lower(), code, rate(base, code, day)) for code, base in rates.items())
            out.append("<ExchangeRatesTable><Table>%s</Table><No>%03d/%s/NBP/%d</No>"
                       "<EffectiveDate>%s</EffectiveDate><Rates>%s</Rates></ExchangeRatesTable>"
                       % (table, number, table, day.year, day.isoformat(), rows))
        day += datetime.timedelta(1)
    return out


def monthly(year):
    today = datetime.date.today()
    rows = []
    for month in range(1, 13):
        if (year, month) > (today.year, today.month):
            break
        for code, base in PER_EUR.items():
            rows.append("<kurs><data>%d-%02d</data><waluta>%s</waluta><przelicznik>1</przelicznik>"
                        "<kurs>%s</kurs></kurs>" % (year, month, code, rate(base, code, datetime.date(year, month, 1))))
    return "<waluty><kursy>%s</kursy></waluty>" % "".join(rows)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tls_context = None

    def log_message(self, *args):
        pass

    def reply(self, code, body):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        if self.path != "api.galvedex.example:443":
            self.send_error(502)
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        tls = self.tls_context.wrap_socket(self.connection, server_side=True)
        self.connection = tls
        self.rfile = tls.makefile("rb")
        self.wfile = tls.makefile("wb")
        self.handle_one_request()
        self.close_connection = True

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        host = url.hostname or ("api.galvedex.example" if isinstance(self.connection, ssl.SSLSocket) else "")
        parts = [p for p in url.path.split("/") if p]
        try:
            if host == "api.nbp.pl" and parts[:3] == ["api", "exchangerates", "tables"] and len(parts) == 6:
                start, end = (datetime.date.fromisoformat(p) for p in parts[4:6])
                tables = nbp_tables(parts[3].upper(), start, end)
                if not tables:
                    self.reply(404, "404 NotFound - Not Found - Brak danych")
                else:
                    self.reply(200, "<ArrayOfExchangeRatesTable>%s</ArrayOfExchangeRatesTable>" % "".join(tables))
                return
            if host == "api.galvedex.example" and url.path == "/waluty/miesieczne.php":
                self.reply(200, monthly(int(urllib.parse.parse_qs(url.query)["year"][0])))
                return
        except (ValueError, KeyError):
            self.reply(400, "400 BadRequest")
            return
        self.reply(404, "404 NotFound")


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    port, cert, key = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    Handler.tls_context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    Handler.tls_context.load_cert_chain(cert, key)
    Server(("127.0.0.1", port), Handler).serve_forever()
