#!/usr/bin/env python3
# Stand-in for Azure as the helper reaches it (Azure.Identity sign-in and Azure Resource Manager / Azure Monitor):
# an HTTPS proxy on 127.0.0.1 that answers CONNECT, ends TLS with a self-signed certificate made at start with
# openssl, and serves login.microsoftonline.com (instance discovery, v2.0 client-credentials token) and
# management.azure.com (subscriptions, resource groups, resources, metricDefinitions, metrics) from an inventory
# JSON file. Not Azure: only what the helper asks for is served. Runs set https_proxy=http://127.0.0.1:PORT and
# no_proxy=127.0.0.1,localhost.
#
# usage: azure_standin.py INVENTORY.json [--port N] [--port-file FILE]   (port 0 = any free port; the chosen port
# is written to FILE once the proxy listens; SIGTERM stops it)
import argparse
import datetime
import http.server
import json
import os
import re
import secrets
import shutil
import signal
import socketserver
import ssl
import subprocess
import sys
import tempfile
import threading
import urllib.parse
import uuid

LOGIN_HOST = "login.microsoftonline.com"
ARM_HOST = "management.azure.com"
TOKEN_LIFETIME = 3599


class Inventory:
    def __init__(self, path):
        with open(path, encoding="utf-8") as f:
            self.tenants = json.load(f).get("tenants", [])
        self.tokens = {}        # access token -> (tenant, expiry time)
        self.lock = threading.Lock()

    def tenant(self, tenant_id):
        return next((t for t in self.tenants if t["tenantId"].lower() == tenant_id.lower()), None)

    def issue(self, tenant):
        token = "standin." + secrets.token_urlsafe(32)
        with self.lock:
            self.tokens[token] = (tenant, now() + datetime.timedelta(seconds=TOKEN_LIFETIME))
        return token

    def tenant_for_token(self, token):
        with self.lock:
            entry = self.tokens.get(token)
        if entry is None or entry[1] < now():
            return None
        return entry[0]


def now():
    return datetime.datetime.now(datetime.timezone.utc)


def iso(t):
    return t.strftime("%Y-%m-%dT%H:%M:%SZ")


def parse_time(text):
    # "2024-05-01T12:34:56.1234567Z" (.NET round-trip format): fraction cut to microseconds
    m = re.match(r"(\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d)(\.\d+)?(Z|[+-]\d\d:\d\d)?$", text.strip())
    if not m:
        raise ValueError("bad time " + text)
    zone = m.group(3) or "Z"
    t = datetime.datetime.fromisoformat(m.group(1) + (m.group(2) or "")[:7] + ("+00:00" if zone == "Z" else zone))
    return t.astimezone(datetime.timezone.utc)


def parse_duration(text):
    # ISO 8601 grains as Azure Monitor uses them: PT1M, PT5M, PT1H, P1D
    m = re.match(r"P(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$", text.strip().upper())
    if not m or not any(m.groups()):
        raise ValueError("bad interval " + text)
    d, h, mi, s = (int(g or 0) for g in m.groups())
    return datetime.timedelta(days=d, hours=h, minutes=mi, seconds=s)


def combine(values, aggregation):
    if aggregation in ("Total", "Count"):
        return sum(values)
    if aggregation == "Maximum":
        return max(values)
    if aggregation == "Minimum":
        return min(values)
    return sum(values) / len(values)


class Handler(http.server.BaseHTTPRequestHandler):
    """Serves one TLS connection (after CONNECT) as the Azure host it was opened for."""
    protocol_version = "HTTP/1.1"

    def __init__(self, sock, address, server, host):
        self.target_host = host
        super().__init__(sock, address, server)

    def log_message(self, fmt, *args):
        sys.stderr.write("azure-standin %s %s\n" % (self.target_host, fmt % args))

    def send_json(self, status, obj, headers=None):
        body = json.dumps(obj).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("x-ms-request-id", str(uuid.uuid4()))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def route(self):
        url = urllib.parse.urlsplit(self.path)
        query = {k.lower(): v for k, v in urllib.parse.parse_qsl(url.query, keep_blank_values=True)}
        path = urllib.parse.unquote(url.path).rstrip("/")
        if self.target_host == LOGIN_HOST:
            return self.login(path, query)
        return self.arm(path, query)

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    # ---- login.microsoftonline.com ----

    def login(self, path, query):
        parts = path.strip("/").split("/")
        if self.command == "GET" and parts == ["common", "discovery", "instance"]:
            endpoint = query.get("authorization_endpoint", "https://%s/common/oauth2/v2.0/authorize" % LOGIN_HOST)
            tenant = urllib.parse.urlsplit(endpoint).path.strip("/").split("/")[0] or "common"
            return self.send_json(200, {
                "tenant_discovery_endpoint": "https://%s/%s/v2.0/.well-known/openid-configuration" % (LOGIN_HOST, tenant),
                "api-version": "1.1",
                "metadata": [{"preferred_network": LOGIN_HOST, "preferred_cache": "login.windows.net",
                              "aliases": [LOGIN_HOST, "login.windows.net", "login.microsoft.com", "sts.windows.net"]}]})
        if self.command == "POST" and len(parts) == 4 and parts[1:] == ["oauth2", "v2.0", "token"]:
            length = int(self.headers.get("Content-Length") or 0)
            form = dict(urllib.parse.parse_qsl(self.rfile.read(length).decode("utf-8")))
            return self.token(parts[0], form)
        return self.aad_error(404, "invalid_request", 90002, "AADSTS90002: Endpoint %s not found." % path)

    def token(self, tenant_id, form):
        tenant = self.server.inventory.tenant(tenant_id)
        client_id = form.get("client_id", "")
        if tenant is None:
            return self.aad_error(400, "invalid_request", 90002,
                                  "AADSTS90002: Tenant '%s' not found. Check to make sure you have the correct tenant ID "
                                  "and are signing into the correct cloud." % tenant_id)
        client = next((c for c in tenant.get("clients", []) if c["clientId"].lower() == client_id.lower()), None)
        if client is None:
            return self.aad_error(400, "unauthorized_client", 700016,
                                  "AADSTS700016: Application with identifier '%s' was not found in the directory '%s'."
                                  % (client_id, tenant_id))
        if form.get("client_secret") != client["secret"]:
            return self.aad_error(401, "invalid_client", 7000215,
                                  "AADSTS7000215: Invalid client secret provided. Ensure the secret being sent in the "
                                  "request is the client secret value, not the client secret ID, for a secret added to "
                                  "app '%s'." % client_id)
        self.send_json(200, {"token_type": "Bearer", "expires_in": TOKEN_LIFETIME, "ext_expires_in": TOKEN_LIFETIME,
                             "access_token": self.server.inventory.issue(tenant)})

    def aad_error(self, status, error, code, description):
        trace, corr = str(uuid.uuid4()), str(uuid.uuid4())
        self.send_json(status, {
            "error": error,
            "error_description": "%s Trace ID: %s Correlation ID: %s Timestamp: %s" % (description, trace, corr,
                                                                                   iso(now())),
            "error_codes": [code], "timestamp": iso(now()), "trace_id": trace, "correlation_id": corr,
            "error_uri": "https://%s/error?code=%d" % (LOGIN_HOST, code)})

    # ---- management.azure.com ----

    def arm_error(self, status, code, message, headers=None):
        self.send_json(status, {"error": {"code": code, "message": message}}, headers)

    def arm(self, path, query):
        auth = self.headers.get("Authorization", "")
        tenant = self.server.inventory.tenant_for_token(auth[7:]) if auth.startswith("Bearer ") else None
        if tenant is None:
            return self.arm_error(401, "InvalidAuthenticationToken", "The access token is invalid or has expired.",
                                  {"WWW-Authenticate": 'Bearer authorization_uri="https://%s/", error="invalid_token"'
                                                       % LOGIN_HOST})
        p = path.strip("/").split("/")
        low = [x.lower() for x in p]
        if low == ["subscriptions"]:
            return self.send_json(200, {"value": [self.sub_json(tenant, s) for s in tenant.get("subscriptions", [])]})
        if len(p) < 2 or low[0] != "subscriptions":
            return self.arm_error(404, "InvalidResourceType", "No route for %s." % path)
        sub = next((s for s in tenant.get("subscriptions", []) if s["subscriptionId"].lower() == low[1]), None)
        if sub is None:
            return self.arm_error(404, "SubscriptionNotFound", "The subscription '%s' could not be found." % p[1])
        if low[2:] == ["resourcegroups"]:
            return self.send_json(200, {"value": [self.group_json(sub, g) for g in sub.get("resourceGroups", [])]})
        if len(p) < 4 or low[2] != "resourcegroups":
            return self.arm_error(404, "InvalidResourceType", "No route for %s." % path)
        group = next((g for g in sub.get("resourceGroups", []) if g["name"].lower() == low[3]), None)
        if group is None:
            return self.arm_error(404, "ResourceGroupNotFound", "Resource group '%s' could not be found." % p[3])
        if low[4:] == ["resources"]:
            return self.send_json(200, {"value": [self.res_json(sub, group, r) for r in group.get("resources", [])]})
        # /providers/{namespace}/{type}/{name}/providers/microsoft.insights/{metricDefinitions|metrics}
        if len(p) < 8 or low[4] != "providers":
            return self.arm_error(404, "InvalidResourceType", "No route for %s." % path)
        rtype = "/".join(low[5:7])
        res = next((r for r in group.get("resources", [])
                    if r["type"].lower() == rtype and r["name"].lower() == low[7]), None)
        if res is None:
            return self.arm_error(404, "ResourceNotFound", "The Resource '%s/%s' under resource group '%s' was not "
                                                           "found." % (p[5] + "/" + p[6], p[7], p[3]))
        res_id = self.res_id(sub, group, res)
        if len(p) == 11 and low[8:10] == ["providers", "microsoft.insights"]:
            if low[10] == "metricdefinitions":
                return self.send_json(200, {"value": [self.def_json(res_id, res, m) for m in res.get("metrics", [])]})
            if low[10] == "metrics":
                return self.metrics(res_id, res, query)
        return self.arm_error(404, "InvalidResourceType", "No route for %s." % path)

    @staticmethod
    def sub_json(tenant, sub):
        return {"id": "/subscriptions/" + sub["subscriptionId"], "authorizationSource": "RoleBased",
                "managedByTenants": [], "subscriptionId": sub["subscriptionId"], "tenantId": tenant["tenantId"],
                "displayName": sub.get("displayName", ""), "state": "Enabled",
                "subscriptionPolicies": {"locationPlacementId": "Public_2014-09-01",
                                         "quotaId": "PayAsYouGo_2014-09-01", "spendingLimit": "Off"}}

    @staticmethod
    def group_json(sub, group):
        return {"id": "/subscriptions/%s/resourceGroups/%s" % (sub["subscriptionId"], group["name"]),
                "name": group["name"], "type": "Microsoft.Resources/resourceGroups",
                "location": group.get("location", "eastus"), "properties": {"provisioningState": "Succeeded"}}

    @staticmethod
    def res_id(sub, group, res):
        return "/subscriptions/%s/resourceGroups/%s/providers/%s/%s" % (sub["subscriptionId"], group["name"],
                                                                        res["type"], res["name"])

    def res_json(self, sub, group, res):
        out = {"id": self.res_id(sub, group, res), "name": res["name"], "type": res["type"],
               "location": res.get("location", group.get("location", "eastus")), "tags": {}}
        if res.get("kind"):
            out["kind"] = res["kind"]
        return out

    @staticmethod
    def def_json(res_id, res, m):
        agg = m.get("aggregation", "Average")
        out = {"id": "%s/providers/microsoft.insights/metricdefinitions/%s" % (res_id, m["name"]),
               "resourceId": res_id, "namespace": res["type"],
               "name": {"value": m["name"], "localizedValue": m.get("localizedName", m["name"])},
               "displayDescription": m.get("description", ""), "category": m.get("category", ""),
               "isDimensionRequired": bool(m.get("isDimensionRequired", False)), "unit": m.get("unit", "Count"),
               "primaryAggregationType": agg, "supportedAggregationTypes": [agg],
               "metricAvailabilities": [{"timeGrain": g, "retention": "P93D"} for g in m.get("timeGrains", ["PT1M"])]}
        if m.get("dimensions"):
            out["dimensions"] = [{"value": d, "localizedValue": d} for d in m["dimensions"]]
        return out

    def metrics(self, res_id, res, query):
        try:
            start, end = (parse_time(x) for x in query.get("timespan", "").split("/"))
            step = parse_duration(query.get("interval") or "PT1M")
            clauses = self.parse_filter(query.get("$filter", ""))
        except ValueError as e:
            return self.send_json(400, {"code": "BadRequest", "message": str(e)})
        names = [n for n in query.get("metricnames", "").split(",") if n]
        known = {m["name"].lower(): m for m in res.get("metrics", [])}
        missing = [n for n in names if n.lower() not in known]
        if not names or missing:
            return self.send_json(400, {"code": "BadRequest", "message": (
                "Failed to find metric configuration for provider: %s, resource Type: %s, metric: %s, Valid metrics: %s"
                % (res["type"].split("/")[0], res["type"].split("/")[1], ",".join(missing),
                   ",".join(m["name"] for m in res.get("metrics", []))))})
        metadata_only = query.get("resulttype", "").lower() == "metadata"
        # the newest point sits on the last whole grain before the end of the timespan
        epoch = datetime.datetime(1970, 1, 1, tzinfo=datetime.timezone.utc)
        last = epoch + ((end - epoch) // step) * step
        value = []
        for name in names:
            m = known[name.lower()]
            dims = {d.lower(): d for d in m.get("dimensions", [])}
            bad = [c for c in clauses if c[0].lower() not in dims]
            if bad:
                return self.send_json(400, {"code": "BadRequest", "message": "Metric: %s does not support requested "
                                            "dimension combination: %s" % (m["name"], bad[0][0])})
            groups = {}
            for s in m.get("series", []):
                sdims = {k.lower(): str(v) for k, v in s.get("dims", {}).items()}
                if all(c[0].lower() in sdims and (c[1] == "*" or sdims[c[0].lower()].lower() == c[1].lower())
                       for c in clauses):
                    key = tuple((dims[c[0].lower()], sdims[c[0].lower()]) for c in clauses)
                    groups.setdefault(key, []).append(s.get("values", []))
            agg = m.get("aggregation", "Average")
            timeseries = []
            for key, lists in groups.items():
                ts = {"metadatavalues": [{"name": {"value": k, "localizedValue": k}, "value": v} for k, v in key]}
                if not metadata_only:
                    count = max(len(v) for v in lists)
                    ts["data"] = []
                    for i in range(count):
                        t = last - (count - 1 - i) * step
                        vals = [v[i - count + len(v)] for v in lists if i - count + len(v) >= 0]
                        vals = [x for x in vals if x is not None]
                        if t >= start:
                            point = {"timeStamp": iso(t)}
                            if vals:  # a minute with no value yet (null in the inventory) has only its timeStamp
                                point[agg.lower()] = combine(vals, agg)
                            ts["data"].append(point)
                timeseries.append(ts)
            value.append({"id": "%s/providers/Microsoft.Insights/metrics/%s" % (res_id, m["name"]),
                          "type": "Microsoft.Insights/metrics",
                          "name": {"value": m["name"], "localizedValue": m.get("localizedName", m["name"])},
                          "displayDescription": m.get("description", ""), "unit": m.get("unit", "Count"),
                          "timeseries": timeseries, "errorCode": "Success"})
        self.send_json(200, {"cost": 0, "timespan": query["timespan"], "interval": query.get("interval") or "PT1M",
                             "value": value, "namespace": res["type"], "resourceregion": res.get("location", "")})

    @staticmethod
    def parse_filter(text):
        # "LUN eq '0' and Direction eq '*'": one (name, value) pair per clause
        clauses = []
        for part in re.split(r"\s+and\s+", text.strip(), flags=re.I) if text.strip() else []:
            m = re.match(r"^\s*([^\s']+)\s+eq\s+'((?:[^']|'')*)'\s*$", part, re.I)
            if not m:
                raise ValueError("Invalid $filter: " + text)
            clauses.append((m.group(1), m.group(2).replace("''", "'")))
        return clauses


class Proxy(http.server.BaseHTTPRequestHandler):
    """The proxy side: answers CONNECT for the served hosts, then hands the TLS stream to Handler."""

    def log_message(self, fmt, *args):
        sys.stderr.write("azure-standin proxy %s\n" % (fmt % args))

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0].lower()
        if host not in (LOGIN_HOST, ARM_HOST):
            self.send_error(502, "host %s is not served by the Azure stand-in" % host)
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        try:
            tls = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS failed for %s: %s", host, e)
            self.close_connection = True
            return
        try:
            Handler(tls, self.client_address, self.server, host)
        finally:
            tls.close()
        self.close_connection = True

    def do_GET(self):
        self.send_error(502, "only CONNECT is served by the Azure stand-in")


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    ap = argparse.ArgumentParser(description="Azure stand-in (HTTPS proxy serving Azure sign-in and ARM)")
    ap.add_argument("inventory")
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--port-file")
    args = ap.parse_args()

    certdir = tempfile.mkdtemp(prefix="azure-standin-")
    try:
        cert, key = os.path.join(certdir, "cert.pem"), os.path.join(certdir, "key.pem")
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
                        "-subj", "/CN=" + ARM_HOST, "-keyout", key, "-out", cert,
                        "-addext", "subjectAltName=DNS:%s,DNS:%s" % (ARM_HOST, LOGIN_HOST)],
                       check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        server = Server(("127.0.0.1", args.port), Proxy)
        server.inventory = Inventory(args.inventory)
        server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        server.tls.load_cert_chain(cert, key)
        signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
        port = server.server_address[1]
        if args.port_file:
            with open(args.port_file + ".tmp", "w") as f:
                f.write(str(port))
            os.replace(args.port_file + ".tmp", args.port_file)
        sys.stderr.write("azure-standin listening on 127.0.0.1:%d\n" % port)
        server.serve_forever()
    finally:
        shutil.rmtree(certdir, ignore_errors=True)


if __name__ == "__main__":
    main()
