# Stand-in for the lanmelio.com lookup API (GET /api/battery-lookup), answering from a local catalogue.
"""Usage: python3 lookup_service.py PORT [CATALOG.json]

Listens on http://127.0.0.1:PORT (PORT 0 picks a free port; the first line printed names it) and
answers GET /api/battery-lookup?part=&maker=&design_wh=&laptop=&laptop_name= by searching the
catalogue (default: catalog.json beside this file). Links in the answer point at https://lanmelio.com.
"""
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlsplit

SITE = "https://lanmelio.com"
# A capacity within this share of the design capacity counts as "near".
CAPACITY_TOLERANCE = 0.10


def norm(s):
    """Part numbers and model ids compare without case, spaces, dashes or other punctuation."""
    return re.sub(r"[^0-9A-Z]", "", (s or "").upper())


def link(path, **query):
    query["utm_source"] = "analyzer"
    return SITE + path + "?" + "&".join(k + "=" + quote(str(v), safe="") for k, v in query.items())


def parts_of(battery):
    return [battery["part_number"]] + battery.get("also_parts", [])


def battery_json(b):
    return {
        "part_number": b["part_number"], "title": b["title"], "kind": b["kind"], "brand": b["brand"],
        "voltage_v": b.get("voltage_v"), "capacity_wh": b.get("capacity_wh"), "capacity_mah": b.get("capacity_mah"),
        "cells": b.get("cells"), "technology": b.get("technology"),
        "model_count": len(b["models"]), "top_models": b["models"][:3],
        "url": link("/battery/" + b["id"]),
    }


def find_part(catalog, part):
    """Batteries sold under the part number, and that part number as the catalogue spells it."""
    q = norm(part)
    if not q:
        return [], None
    found, spelled = [], None
    for b in catalog["batteries"]:
        for p in parts_of(b):
            n = norm(p)
            # Reports often decorate the part number ("DELL F3YGT78"), so a long enough part inside it counts.
            if n == q or (len(n) >= 5 and n in q):
                found.append(b)
                spelled = spelled or p
                break
    return found, spelled


def find_by_maker(catalog, maker, design_wh):
    m = norm(maker)
    if not m or not design_wh:
        return []
    return [b for b in catalog["batteries"]
            if (m in [norm(x) for x in b.get("pack_makers", [])] or m == norm(b["brand"]))
            and b.get("capacity_wh") and abs(b["capacity_wh"] - design_wh) <= design_wh * CAPACITY_TOLERANCE]


def find_laptop(catalog, model, name):
    """The laptop whose model id appears in the model string, else whose name equals the given name."""
    model_n, name_n = norm(model), norm(name)
    best, best_len = None, 0
    for lap in catalog["laptops"]:
        for mid in lap["model_ids"]:
            n = norm(mid)
            if n and model_n and n in model_n and len(n) > best_len:
                best, best_len = lap, len(n)
    if best is None and name_n:
        for lap in catalog["laptops"]:
            short = lap["name"][len(lap["maker"]):] if lap["name"].startswith(lap["maker"]) else lap["name"]
            if name_n in (norm(lap["name"]), norm(short)):
                return lap
    return best


def lookup(catalog, args):
    part = (args.get("part") or "").strip()
    maker = (args.get("maker") or "").strip()
    laptop_model = (args.get("laptop") or "").strip()
    laptop_name = (args.get("laptop_name") or "").strip()
    try:
        design_wh = float(args["design_wh"]) if args.get("design_wh") else None
    except ValueError:
        raise LookupError("design_wh must be a number")
    if not (part or maker or laptop_model or laptop_name):
        raise LookupError("part, maker or laptop is required")

    batteries, spelled = find_part(catalog, part)
    part_json = None
    if batteries:
        part_json = {"part_number": spelled, "url": link("/part/" + norm(spelled).lower()), "battery_count": len(batteries)}
    else:
        batteries = find_by_maker(catalog, maker, design_wh)
    # Originals first, then the closest capacity.
    batteries.sort(key=lambda b: (b["kind"] != "original", abs(b.get("capacity_wh", 0) - design_wh) if design_wh else 0, b["brand"]))

    laptop_json = None
    lap = find_laptop(catalog, laptop_model, laptop_name)
    if lap is not None:
        wanted = {norm(p) for p in lap["parts"]}
        count = sum(1 for b in catalog["batteries"] if wanted & {norm(p) for p in parts_of(b)})
        laptop_json = {"name": lap["name"], "url": link("/laptop/" + lap["id"]), "battery_count": count}

    query = part or laptop_name or laptop_model or maker
    return {
        "query": query,
        "laptop": laptop_json,
        "part": part_json,
        "batteries": [battery_json(b) for b in batteries],
        "search_url": link("/search", q=query),
        "guide_url": link("/guides/battery-care"),
    }


class Handler(BaseHTTPRequestHandler):
    catalog = None

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.rstrip("/") != "/api/battery-lookup":
            return self.send(404, {"error": "not found"})
        args = {k: v[0] for k, v in parse_qs(url.query).items()}
        try:
            return self.send(200, lookup(self.catalog, args))
        except LookupError as e:
            return self.send(400, {"error": str(e)})

    def send(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    if len(sys.argv) not in (2, 3) or not sys.argv[1].isdigit():
        sys.exit(__doc__)
    path = sys.argv[2] if len(sys.argv) == 3 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalog.json")
    with open(path, encoding="utf-8") as f:
        Handler.catalog = json.load(f)
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("lookup stand-in listening on http://127.0.0.1:%d (catalogue %s)" % (server.server_port, path), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
