#!/usr/bin/env python3
# Stand-in for the servers of the car portals (www.otomoto.pl, autoplac.pl, motogratka.pl,
# sprzedajemy.pl, www.olx.pl, Marketplace on www.facebook.com), their photo hosts, the VIN decoders
# and the map tiles, which can't be reached from here. One small HTTPS server answers under their own
# host names (run through ./run, which points those names at 127.0.0.1). Every page is built on each
# request from cars.json beside this file and from the request: the path's make/model and the query
# filters that each adapter writes pick the cars, and page= cuts them into pages. A car not in the
# file, or not listed on that portal, answers 404. Photos are plain PNGs in the car's colour, tiles
# blank. Usage: server.py <cert.pem> <key.pem> [port]
import html, json, math, os, re, ssl, struct, sys, unicodedata, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
PAGE = 4
PHOTO = {"OTOMOTO": "ireland.apollo.olxcdn.com", "OLX": "ireland.apollo.olxcdn.com", "Autoplac": "img.autoplac.pl",
         "Gratka": "d-pl.cdngr.pl", "Sprzedajemy": "thumbs.img-sprzedajemy.pl", "Marketplace": "scontent.xx.fbcdn.net"}
PHOTO_HOSTS = set(PHOTO.values())


def cars(portal=None):
    with open(os.path.join(HERE, "cars.json"), encoding="utf-8") as f:
        return [c for c in json.load(f) if portal is None or portal in c["portals"]]


def slug(text):
    text = unicodedata.normalize("NFKD", str(text).lower().replace("ł", "l"))
    return re.sub(r"[^a-z0-9]+", "-", "".join(c for c in text if not unicodedata.combining(c))).strip("-")


def title(c):
    return f"{c['make']} {c['model']} {c['capacity'] / 1000:.1f} {c['fuel']}"


def kw(c):
    return round(c["power"] / 1.359621617, 2)


def photo(c, portal):
    return f"https://{PHOTO[portal]}/photo/{c['id']}.png"


def number(text):
    try:
        return float(text)
    except (TypeError, ValueError):
        return None


def pick(portal, make, model, rules):
    """The portal's cars whose make and model slugs fit the path and whose values fit every rule:
    (field, 'min'|'max'|'in'|'is'|'text', value) with portal values already turned into the car's own."""
    def fits(c):
        if make and slug(c["make"]) != make or model and slug(c["model"]) != model:
            return False
        for field, kind, value in rules:
            v = c[field]
            if kind == "min" and v < value or kind == "max" and v > value or kind == "in" and v not in value \
                    or kind == "is" and v != value or kind == "text" and value.lower() not in title(c).lower():
                return False
        return True
    return [c for c in cars(portal) if fits(c)]


def ranges(query, names):
    """names: the portal's parameter -> (car field, 'min' or 'max')."""
    return [(*names[k], number(v)) for k, v in query if k in names and number(v) is not None]


def path_make_model(path, prefix):
    parts = [p for p in path[len(prefix):].split("/") if p]
    return (parts + [None, None])[:2]


def page_of(found, query):
    page = max(1, int(dict(query).get("page", "1") or 1))
    return page, found[(page - 1) * PAGE:page * PAGE], page * PAGE < len(found)


def with_page(path, query, page):
    rest = [f"{k}={v}" for k, v in query if k != "page"] + [f"page={page}"]
    return html.escape(path + "?" + "&".join(rest))


def doc(title_text, body, head=""):
    return f"<!doctype html><html lang=\"pl\"><head><meta charset=\"utf-8\"><title>{html.escape(title_text)}</title>{head}</head><body>{body}</body></html>"


def script(id_, data, kind="application/json"):
    text = json.dumps(data, ensure_ascii=False).replace("</", "<\\/")
    name = f' id="{id_}"' if id_ else ""
    return f"<script{name} type=\"{kind}\">{text}</script>"


def ld(data):
    return script(None, data, "application/ld+json")


# OTOMOTO ------------------------------------------------------------------------------------------
OTO_ENUM = {"body_type": ("body", {"combi": "Kombi", "suv": "SUV", "compact": "Hatchback", "sedan": "Sedan", "coupe": "Coupe", "cabrio": "Kabriolet", "minivan": "Minivan"}),
            "gearbox": ("gearbox", {"manual": "Manualna", "automatic": "Automatyczna"}),
            "fuel_type": ("fuel", {"petrol": "Benzyna", "diesel": "Diesel", "hybrid": "Hybryda", "plugin-hybrid": "Hybryda Plug-in", "petrol-lpg": "Benzyna + LPG", "electric": "Elektryczny"})}


def search_filters(query, fields, enums, damaged):
    """The rules of OTOMOTO's and OLX's search[filter_float_*] and search[filter_enum_*][0] parameters."""
    rules = ranges(query, {f"search[filter_float_{k}:{e}]": (v, "min" if e == "from" else "max") for k, v in fields.items() for e in ("from", "to")})
    for k, v in query:
        m = re.fullmatch(r"search\[filter_enum_(\w+)\]\[0\]", k)
        if m and m.group(1) in enums:
            rules.append((enums[m.group(1)][0], "is", enums[m.group(1)][1].get(v)))
        if k == damaged[0]:
            rules.append(("damaged", "is", v == damaged[1]))
    return rules


def otomoto_url(c):
    return f"https://www.otomoto.pl/osobowe/oferta/{slug(title(c))}-ID{c['id']}.html"


def otomoto_params(c):
    return [(k, str(v)) for k, v in (
        ("make", c["make"]), ("model", c["model"]), ("year", c["year"]), ("mileage", c["mileage"]),
        ("engine_power", c["power"]), ("engine_capacity", c["capacity"]), ("gearbox", c["gearbox"]),
        ("fuel_type", c["fuel"]), ("body_type", c["body"]), ("damaged", "Tak" if c["damaged"] else "Nie"))]


def otomoto_search(path, query):
    make, model = path_make_model(path, "/osobowe")
    fields = {"year": "year", "price": "price", "mileage": "mileage", "engine_power": "power", "engine_capacity": "capacity"}
    rules = search_filters(query, fields, OTO_ENUM, ("search[filter_enum_damaged]", "1"))
    found = pick("OTOMOTO", make, model, rules)
    page, shown, _ = page_of(found, query)
    edges = [{"node": {"id": str(c["id"]), "title": title(c), "url": otomoto_url(c),
                       "thumbnail": {"x1": photo(c, "OTOMOTO")},
                       "price": {"amount": {"value": str(c["price"]), "currencyCode": c["currency"]}, "isGross": True},
                       "location": {"city": {"name": c["city"]}},
                       "parameters": [{"key": k, "displayValue": v} for k, v in otomoto_params(c)]}}
             for c in shown]
    search = {"advertSearch": {"totalCount": len(found), "pageInfo": {"pageSize": PAGE, "currentOffset": (page - 1) * PAGE}, "edges": edges}}
    state = {"props": {"pageProps": {"urqlState": {"search": {"data": json.dumps(search, ensure_ascii=False)}}}}}
    return doc("Osobowe", script("__NEXT_DATA__", state))


def otomoto_offer(c):
    advert = {"id": str(c["id"]), "title": title(c), "url": otomoto_url(c),
              "images": {"photos": [{"url": photo(c, "OTOMOTO")}]},
              "details": [{"key": k, "value": v} for k, v in otomoto_params(c)],
              "price": {"value": str(c["price"]), "currency": c["currency"], "labels": []},
              "advertPriceForPriceDrop": {"showNet": False},
              "seller": {"location": {"city": c["city"], "map": {"latitude": c["lat"], "longitude": c["lon"]}}}}
    # The VIN is shown only after "Wyświetl VIN", as on the portal; the page data leaves it out.
    reveal = ("<div data-testid=\"advert-vin\"><button type=\"button\" onclick=\"this.parentNode.textContent="
              f"'VIN: {c['vin']}'\">Wyświetl VIN</button></div>") if c.get("vin") else ""
    body = (f"<h1>{html.escape(title(c))}</h1><p>{c['price']} {c['currency']}</p><p>{html.escape(c['city'])}</p>{reveal}"
            + script("__NEXT_DATA__", {"props": {"pageProps": {"advert": advert}}}))
    return doc(title(c), body, f"<meta property=\"og:image\" content=\"{photo(c, 'OTOMOTO')}\">")


# Autoplac -----------------------------------------------------------------------------------------
def autoplac_offer_json(c):
    return {"offer": {"id": str(c["id"]), "webUrl": f"/oferta/{slug(title(c))}-{c['id']}", "title": title(c), "brand": c["make"],
                      "model": c["model"], "productionYear": c["year"], "mileage": c["mileage"], "enginePowerKW": kw(c),
                      "engineCapacity": c["capacity"], "bodyTypeText": c["body"], "transmissionTypeText": c["gearbox"],
                      "fuelTypeText": c["fuel"], "priceInfo": {"currency": c["currency"], "primary": {"price": c["price"], "brutto": True}},
                      "damaged": c["damaged"], "vin": c.get("vin"),
                      "locationInfo": {"city": c["city"], "coordinates": {"latitude": c["lat"], "longitude": c["lon"]}}},
            "photoList": [{"url": photo(c, "Autoplac")}]}


def autoplac_search(path, query):
    make, model = path_make_model(path, "/oferty/samochody-osobowe")
    fields = {"year": "year", "mileage": "mileage", "enginePower": "power", "engineCapacity": "capacity", "price": "price"}
    rules = ranges(query, {f"{k}{e}": (v, "min" if e == "From" else "max") for k, v in fields.items() for e in ("From", "To")})
    q = dict(query)
    bodies = {"KOMBI": "Kombi", "CABRIO": "Kabriolet", "SUV": "SUV", "HATCHBACK": "Hatchback", "SEDAN": "Sedan", "COUPE": "Coupe", "MINIVAN": "Minivan"}
    fuels = {"GASOLINE": "Benzyna", "DIESEL": "Diesel", "HYBRID": "Hybryda", "EV": "Elektryczny", "LPG": "Benzyna + LPG", "PLUG_IN_HYBRID": "Hybryda Plug-in"}
    for key, field, names in (("bodyTypes", "body", bodies), ("fuelTypes", "fuel", fuels),
                              ("transmissionTypes", "gearbox", {"MANUAL": "Manualna", "AUTOMATIC": "Automatyczna"})):
        if key in q:
            rules.append((field, "in", [names.get(x) for x in q[key].split(",")]))
    found = pick("Autoplac", make, model, rules)
    page, shown, more = page_of(found, query)
    state = {"offer-response": {"offerCount": len(found), "offerList": [autoplac_offer_json(c) for c in shown]}}
    nxt = f"<a rel=\"next\" href=\"{with_page(path, query, page + 1)}\">Dalej</a>" if more else ""
    return doc("Samochody osobowe", script("ng-state", state) + nxt)


def autoplac_offer(c):
    return doc(title(c), script("ng-state", {f"https://api.autoplac.pl/offer/{c['id']}": {"body": autoplac_offer_json(c)}}))


# Gratka -------------------------------------------------------------------------------------------
def gratka_url(c):
    return f"https://motogratka.pl/motoryzacja/osobowe/{slug(c['make'] + ' ' + c['model'])}/ob/{c['id']}"


def gratka_car(c):
    return {"@type": "Car", "name": title(c), "offers": {"url": gratka_url(c), "price": c["price"], "priceCurrency": c["currency"]},
            "image": photo(c, "Gratka"), "brand": {"@type": "Brand", "name": c["make"]}, "model": c["model"], "bodyType": c["body"],
            "fuelType": c["fuel"], "vehicleEngine": {"enginePower": {"value": kw(c), "unitCode": "KWT"}, "engineDisplacement": {"value": c["capacity"]}},
            "mileageFromOdometer": {"value": c["mileage"]}, "vehicleIdentificationNumber": c.get("vin")}


def gratka_search(path, query):
    make, model = path_make_model(path, "/motoryzacja/osobowe")
    fields = {"rok-produkcji": "year", "cena-calkowita": "price", "przebieg": "mileage", "moc-silnika": "power", "pojemnosc-silnika": "capacity"}
    rules = ranges(query, {f"{k}:{e}": (v, e) for k, v in fields.items() for e in ("min", "max")})
    q = dict(query)
    for key, field, names in (
            ("typ-nadwozia[0]", "body", {"kombi": "Kombi", "terenowe-suv": "SUV", "hatchback": "Hatchback", "sedan-limuzyna-liftback": "Sedan", "coupe-sportowe": "Coupe", "cabrio-roadster": "Kabriolet", "minivan": "Minivan"}),
            ("rodzaj-paliwa[0]", "fuel", {"benzyna": ["Benzyna"], "diesel": ["Diesel"], "benzyna-gaz": ["Benzyna + LPG"], "technologia-hybrydowa": ["Hybryda", "Hybryda Plug-in"], "naped-elektryczny": ["Elektryczny"]}),
            ("skrzynia-biegow[0]", "gearbox", {"manualna": "Manualna", "automatyczna": "Automatyczna"})):
        if key in q:
            value = names.get(q[key])
            rules.append((field, "in", value if isinstance(value, list) else [value]))
    if q.get("stan-techniczny[0]") == "uszkodzony":
        rules.append(("damaged", "is", True))
    found = pick("Gratka", make, model, rules)
    page, shown, more = page_of(found, query)
    data = {"@context": "https://schema.org", "@type": "Product", "name": "Osobowe",
            "offers": {"@type": "AggregateOffer", "offers": [{"@type": "Offer", "itemOffered": gratka_car(c)} for c in shown]}}
    nxt = f"<a data-cy=\"paginationNextPage\" href=\"{with_page(path, query, page + 1)}\">Następna</a>" if more else ""
    return doc("Osobowe", f"<h1 data-cy=\"listingTitle\">Osobowe <span data-cy=\"offersCount\">({len(found)})</span></h1>"
               + (ld(data) if found else "") + nxt)


def rows(c):
    items = (("Marka", c["make"]), ("Model", c["model"]), ("Rok produkcji", c["year"]), ("Przebieg", f"{c['mileage']} km"),
             ("Pojemność silnika", f"{c['capacity']} cm3"), ("Moc silnika", f"{c['power']} KM"), ("Skrzynia biegów", c["gearbox"]),
             ("Rodzaj paliwa", c["fuel"]), ("Typ nadwozia", c["body"]), ("Stan techniczny", "Uszkodzony" if c["damaged"] else "Nieuszkodzony"))
    return "<ul>" + "".join(f"<li><span>{k}</span><strong>{html.escape(str(v))}</strong></li>" for k, v in items) + "</ul>"


def gratka_offer(c):
    body = (ld(gratka_car(c)) + f"<h1 data-cy=\"offerTitle\">{html.escape(title(c))}</h1>" + rows(c)
            + f"<b data-cy=\"offerLocation\"><a href=\"#\">{html.escape(c['city'])}</a></b><div class=\"priceInfo\">{c['price']} zł</div>")
    return doc(title(c), body, f"<meta property=\"og:image\" content=\"{photo(c, 'Gratka')}\">")


# Sprzedajemy --------------------------------------------------------------------------------------
SP_BODY = {"1080": "Sedan", "1081": "Hatchback", "1082": "Kombi", "1083": "Coupe", "1084": "Kabriolet", "1089": "SUV"}
SP_FUEL = {"1996": ["Benzyna"], "2001": ["Benzyna + LPG"], "2011": ["Diesel"], "2016": ["Hybryda", "Hybryda Plug-in"], "20700": ["Elektryczny"]}


def sprzedajemy_url(c):
    return f"https://sprzedajemy.pl/{slug(title(c))}-nr{c['id']}"


def sprzedajemy_search(path, query):
    make, model = path_make_model(path, "/motoryzacja/samochody-osobowe")
    fields = {"inp_price": "price", "inp_attribute_466": "year", "inp_attribute_456": "power", "inp_attribute_476": "capacity", "inp_attribute_471": "mileage"}
    rules = ranges(query, {f"{k}[{e}]": (v, "min" if e == "from" else "max") for k, v in fields.items() for e in ("from", "to")})
    q = dict(query)
    if "inp_text[v]" in q:
        rules.append(("model", "text", q["inp_text[v]"]))
    if "inp_attribute_221[0]" in q:
        rules.append(("body", "is", SP_BODY.get(q["inp_attribute_221[0]"])))
    if "inp_attribute_481[0]" in q:
        rules.append(("fuel", "in", SP_FUEL.get(q["inp_attribute_481[0]"], [])))
    if "inp_attribute_491" in q:
        rules.append(("gearbox", "is", {"2036": "Manualna", "2041": "Automatyczna"}.get(q["inp_attribute_491"])))
    if "inp_attribute_461" in q:
        rules.append(("damaged", "is", q["inp_attribute_461"] == "1991"))
    found = pick("Sprzedajemy", make, model, rules)
    page, shown, more = page_of(found, query)
    items = [{"@type": "ListItem", "position": i + 1, "item": {"url": sprzedajemy_url(c), "name": title(c),
              "offers": {"price": c["price"], "priceCurrency": c["currency"]}, "image": photo(c, "Sprzedajemy")}} for i, c in enumerate(shown)]
    cards = "".join(f"<li id=\"offer-{c['id']}\"><h2 class=\"title\"><a href=\"/{slug(title(c))}-nr{c['id']}\">{html.escape(title(c))}</a></h2>"
                    f"<span class=\"price\">{c['price']} zł</span><strong class=\"city\">{html.escape(c['city'])}</strong>"
                    f"<p class=\"attributes\"><span>Rok prod.: {c['year']}</span><span>Przebieg: {c['mileage']} km</span></p></li>" for c in shown)
    body = (ld({"@type": "ItemList", "itemListElement": items}) + f"<section class=\"offers\"><ul>{cards}</ul></section>" if shown
            else "<p class=\"head\">Brak ofert spełniających Twoje kryteria wyszukiwania.</p>")
    nxt = f"<a rel=\"next\" href=\"{with_page(path, query, page + 1)}\">Następna</a>" if more else ""
    return doc("Samochody osobowe", body + nxt)


def sprzedajemy_offer(c):
    car = {"@type": "Car", "url": sprzedajemy_url(c), "name": title(c), "offers": {"price": c["price"], "priceCurrency": c["currency"]},
           "image": photo(c, "Sprzedajemy"), "brand": {"@type": "Brand", "name": c["make"]}, "model": c["model"],
           "productionDate": str(c["year"]), "fuelType": c["fuel"], "mileageFromOdometer": {"value": c["mileage"]},
           "vehicleIdentificationNumber": c.get("vin")}
    body = (ld(car) + f"<h1 class=\"offerTitle\">{html.escape(title(c))}</h1>" + rows(c)
            + f"<span class=\"locationName\"><strong>{html.escape(c['city'])}</strong></span>"
            + f"<div data-coordinates=\"{{'lat':{c['lat']},'lng':{c['lon']}}}\"></div>"
            + f"<strong class=\"priceWrpWithLabel\">{c['price']} zł</strong>")
    return doc(title(c), body, f"<meta property=\"og:image\" content=\"{photo(c, 'Sprzedajemy')}\">")


# OLX (read in the program's browser) -------------------------------------------------------------
OLX_ENUM = {"transmission": ("gearbox", {"manual": "Manualna", "automatic": "Automatyczna"}),
            "petrol": ("fuel", {"petrol": "Benzyna", "diesel": "Diesel", "lpg": "Benzyna + LPG", "hybrid": "Hybryda", "plugin-hybrid": "Hybryda Plug-in", "electric": "Elektryczny"}),
            "car_body": ("body", {"estate-car": "Kombi", "sedan": "Sedan", "hatchback": "Hatchback", "suv": "SUV", "mvp": "Minivan", "coupe": "Coupe", "cabriolet": "Kabriolet"})}


def olx_path(c):
    return f"/d/oferta/{slug(title(c))}-ID{c['id']}.html"


def olx_search(path, query):
    parts = [p for p in path[len("/motoryzacja/samochody"):].split("/") if p]
    make = next((p for p in parts if not p.startswith("q-")), None)
    text = next((p[2:] for p in parts if p.startswith("q-")), None)
    fields = {"price": "price", "year": "year", "milage": "mileage", "enginepower": "power", "enginesize": "capacity"}
    rules = search_filters(query, fields, OLX_ENUM, ("search[filter_enum_condition][0]", "damaged"))
    if text:
        rules.append(("model", "text", text.replace("-", " ")))
    found = pick("OLX", make, None, rules)
    page, shown, more = page_of(found, query)
    cards = "".join(f"<div data-cy=\"l-card\"><a data-testid=\"card-title-link\" href=\"{olx_path(c)}\" aria-label=\"{html.escape(title(c))}\">"
                    f"<h6>{html.escape(title(c))}</h6></a><p data-testid=\"ad-price\">{c['price']} zł</p>"
                    f"<p data-testid=\"location-date\">{html.escape(c['city'])} - Dzisiaj</p><span>{c['year']} - {c['mileage']} km</span>"
                    f"<img src=\"{photo(c, 'OLX')}\" width=\"160\" height=\"100\"></div>" for c in shown)
    nxt = f"<a data-testid=\"pagination-forward\" href=\"{with_page(path, query, page + 1)}\">Następna strona</a>" if more else ""
    return doc("Samochody osobowe - OLX", f"<h1>Samochody osobowe</h1>{cards or '<p>Nie znaleźliśmy ogłoszeń.</p>'}{nxt}")


def olx_offer(c):
    params = "\n".join(f"<p>{k}: {html.escape(str(v))}</p>" for k, v in (
        ("Marka", c["make"]), ("Model", c["model"]), ("Rok produkcji", c["year"]), ("Przebieg", f"{c['mileage']} km"),
        ("Poj. silnika", f"{c['capacity']} cm3"), ("Moc", f"{c['power']} KM"), ("Skrzynia biegów", c["gearbox"]),
        ("Paliwo", c["fuel"]), ("Typ nadwozia", c["body"]), ("Stan techniczny", "Uszkodzony" if c["damaged"] else "Nieuszkodzony")))
    # The VIN is shown only after "Pokaż VIN", as on the portal.
    reveal = f"<button type=\"button\" onclick=\"this.outerHTML='<p>VIN: {c['vin']}</p>'\">Pokaż VIN</button>" if c.get("vin") else ""
    body = (f"<div data-testid=\"breadcrumbs\"><a href=\"/motoryzacja/samochody/\">Samochody</a> <a href=\"/motoryzacja/samochody/{slug(c['make'])}/\">{html.escape(c['make'])}</a></div>"
            f"<h4 data-testid=\"offer_title\">{html.escape(title(c))}</h4><div data-testid=\"ad-price-container\">{c['price']} zł</div>"
            f"<p>{html.escape(c['city'])}</p><div data-testid=\"ad-parameters-container\">{params}\n{reveal}</div>")
    return doc(title(c), body, f"<meta property=\"og:image\" content=\"{photo(c, 'OLX')}\">")


def home(name):
    return doc(name, f"<h1>{name}</h1><p>Strona zastępcza portalu {name}.</p>")


# Marketplace (read in the program's browser) -----------------------------------------------------
# The location dialog keeps the chosen town and radius in a cookie, as the real page keeps them in
# the session; the category page then shows the cars within that distance, filtered by minPrice,
# maxPrice and query, and un-hides the next cards when scrolled to the bottom.
MP_SCRIPT = """
const cities = %s, dialog = document.querySelector('[role=dialog]'), input = dialog.querySelector('input'), list = dialog.querySelector('[role=listbox]');
let chosen = null;
document.getElementById('location').onclick = () => { dialog.hidden = false; input.focus(); };
input.addEventListener('input', () => {
  list.replaceChildren(...cities.filter(c => input.value && c.Name.toLowerCase().startsWith(input.value.toLowerCase())).map(c => {
    const o = document.createElement('li'); o.setAttribute('role', 'option'); o.textContent = c.Name + ', ' + c.Region;
    o.onclick = () => { chosen = c; input.value = c.Name; list.replaceChildren(); }; return o; }));
});
document.getElementById('apply').onclick = () => {
  if (chosen) document.cookie = 'mp_location=' + encodeURIComponent([chosen.Name, chosen.Latitude, chosen.Longitude, dialog.querySelector('select').value].join('|')) + '; path=/';
  location.reload();
};
addEventListener('scroll', () => {
  if (innerHeight + scrollY < document.documentElement.scrollHeight - 20) return;
  [...document.querySelectorAll('#cards a[hidden]')].slice(0, %d).forEach(a => a.hidden = false);
});
"""


def distance(lat1, lon1, lat2, lon2):
    p1, p2, dp, dl = map(math.radians, (lat1, lat2, lat2 - lat1, lon2 - lon1))
    return 12742 * math.asin(math.sqrt(math.sin(dp / 2) ** 2 + math.cos(p1) * math.cos(p2) * math.sin(dl / 2) ** 2))


def zl(price):
    return f"{price:,}".replace(",", "\u00a0") + " zł"


def marketplace_search(query, cookie):
    q = dict(query)
    place = cookie.get("mp_location", "").split("|")
    found = pick("Marketplace", None, None, ranges(query, {"minPrice": ("price", "min"), "maxPrice": ("price", "max")}))
    if len(place) == 4:
        found = [c for c in found if distance(float(place[1]), float(place[2]), c["lat"], c["lon"]) <= float(place[3])]
    words = q.get("query", "").lower().split()
    found = [c for c in found if all(w in f"{c['year']} {title(c)}".lower() for w in words)]
    cards = "".join(f"<a href=\"/marketplace/item/{c['id']}/\" aria-label=\"{c['year']} {html.escape(title(c))}, {zl(c['price'])}, {html.escape(c['city'])}\"{' hidden' if i >= PAGE else ''}>"
                    f"<img src=\"{photo(c, 'Marketplace')}\" width=\"320\" height=\"200\"><div>{zl(c['price'])}</div><div>{c['year']} {html.escape(title(c))}</div>"
                    f"<div>{html.escape(c['city'])}, PL</div></a>" for i, c in enumerate(found))
    with open(os.path.join(HERE, "..", "..", "AutoSearcher.Core", "Cities.json"), encoding="utf-8") as f:
        cities = f.read()
    shown = f"{place[0]} · {place[3]} km" if len(place) == 4 else "cała Polska"
    radii = "".join(f"<option value=\"{r}\">{r} km</option>" for r in (1, 2, 5, 10, 20, 40, 60, 80, 100, 250, 500))
    body = (f"<div role=\"main\"><h2>Marketplace · samochody</h2><div role=\"button\" id=\"location\" tabindex=\"0\">Lokalizacja: {html.escape(shown)}</div>"
            f"<div role=\"dialog\" hidden><input type=\"text\" aria-label=\"Lokalizacja\"><ul role=\"listbox\"></ul>"
            f"<label>Promień <select>{radii}</select></label><div role=\"button\" id=\"apply\" tabindex=\"0\">Zastosuj</div></div>"
            f"<div id=\"cards\">{cards or '<p>Brak ofert w tej okolicy.</p>'}</div></div>"
            f"<style>#cards a {{display: block; margin: 8px 0}} #cards a[hidden] {{display: none}}</style><script>{MP_SCRIPT % (cities, PAGE)}</script>")
    return doc("Marketplace", body)


def marketplace_offer(c):
    rows = "".join(f"<div>{k}: {html.escape(str(v))}</div>" for k, v in (
        ("Marka", c["make"]), ("Model", c["model"]), ("Rok produkcji", c["year"]), ("Przebieg", f"{c['mileage']} km"),
        ("Moc", f"{c['power']} KM"), ("Pojemność", f"{c['capacity']} cm³"), ("Skrzynia biegów", c["gearbox"]),
        ("Paliwo", c["fuel"]), ("Nadwozie", c["body"]), ("Uszkodzony", "tak" if c["damaged"] else "nie"), ("VIN", c["vin"])))
    body = (f"<div role=\"main\"><img src=\"{photo(c, 'Marketplace')}\" width=\"320\" height=\"200\"><h1>{c['year']} {html.escape(title(c))}</h1>"
            f"<div>{zl(c['price'])}</div><div>{html.escape(c['city'])}, PL</div><h2>Informacje</h2>{rows}</div>")
    return doc(f"{c['year']} {title(c)} | Marketplace", body, f"<meta property=\"og:image\" content=\"{photo(c, 'Marketplace')}\">")


def facebook_login(query):
    target = html.escape(dict(query).get("next", "/marketplace/"))
    return doc("Facebook", f"<h1>Facebook</h1><form action=\"{target}\" method=\"get\"><input name=\"email\" aria-label=\"E-mail\">"
                           f"<input type=\"password\" aria-label=\"Hasło\"><button type=\"submit\">Dalej</button></form>")


# VIN decoders -------------------------------------------------------------------------------------
# The make comes from the VIN's manufacturer code and the model year from its tenth character; the
# rest from cars.json when the VIN is listed there.
MAKES = {"WF0": "FORD", "TMB": "SKODA", "SB1": "TOYOTA", "U5Y": "KIA"}
YEARS = "ABCDEFGHJKLMNPRSTVWXY"
DECODERS = {"www.mdecoder.com", "bimmer.work", "mb.vin", "partsouq.com", "vagcode.info", "7zap.com", "vpic.nhtsa.dot.gov"}


def decode(vin):
    vin = vin.upper()
    car = next((c for c in cars() if c.get("vin") == vin), None)
    year = 2010 + YEARS.index(vin[9]) if len(vin) == 17 and vin[9] in YEARS else None
    values = {"Make": MAKES.get(vin[:3], ""), "ModelYear": str(year or "")}
    if car:
        values.update(Model=car["model"], BodyClass=car["body"], DisplacementL=f"{car['capacity'] / 1000:.1f}",
                      FuelTypePrimary=car["fuel"], EngineHP=str(car["power"]), TransmissionStyle=car["gearbox"])
    return car, values


def nhtsa(vin):
    car, values = decode(vin)
    known = car is not None and values["Make"] != ""
    return json.dumps({"Count": 1, "Results": [dict(values, VIN=vin.upper(), ErrorCode="0" if known else "11",
                                                     ErrorText="" if known else "11 - VIN not found in the decoder's data")]})


def lines(values):
    names = {"Make": "Marka", "Model": "Model", "ModelYear": "Rok modelowy", "BodyClass": "Nadwozie", "DisplacementL": "Pojemność (l)",
             "FuelTypePrimary": "Paliwo", "EngineHP": "Moc (KM)", "TransmissionStyle": "Skrzynia biegów"}
    return [(names[k], v) for k, v in values.items() if v]


def ford_card(vin):
    car, values = decode(vin)
    rows = "".join(f"<div class=\"c-vin-car-info__item\"><div class=\"c-vin-car-info__attribute\">{k}:</div>"
                   f"<div class=\"c-vin-car-info__value\">{html.escape(v)}</div></div>" for k, v in lines(values))
    equipment = "".join(f"<div class=\"c-vin-car-info__value\"><div>{k}</div><div>{v}</div></div>" for k, v in
                        (("Klimatyzacja", "automatyczna"), ("Czujniki parkowania", "przód i tył")))
    card = (f"<div class=\"c-vin-car-info\">{rows}<div class=\"c-vin-car-info__item\"><div class=\"c-vin-car-info__attribute\">Wyposażenie:</div>{equipment}</div></div>"
            if car else "<p>Nie znaleziono karty tego pojazdu.</p>")
    return doc("Karta pojazdu", f"<h1>Karta pojazdu {html.escape(vin.upper())}</h1>{card}")


def lastvin_card(vin):
    car, values = decode(vin)
    if not car:
        return doc("LastVIN", "<p>Nie znaleziono pojazdu.</p>")
    general = "".join(f"<tr><td>{k}</td><td>{html.escape(v)}</td></tr>" for k, v in [("VIN", vin.upper())] + lines(values))
    codes = "<tr><td>L</td><td>Lakier metalizowany</td></tr><tr><td>K</td><td>Klimatyzacja automatyczna</td></tr>"
    return doc("LastVIN", f"<div class=\"dataTableGeneral\"><table><tbody>{general}</tbody></table></div>"
                          f"<div class=\"dataTable\"><table><tbody>{codes}</tbody></table></div>")


def decoder_page(name, vin):
    form = (f"<form method=\"get\"><label>VIN <input name=\"vin\" value=\"{html.escape(vin or '')}\"></label>"
            "<button type=\"submit\">Dekoduj</button></form>")
    result = f"<pre>{html.escape(chr(10).join(f'{k}: {v}' for k, v in lines(decode(vin)[1])))}</pre>" if vin else ""
    return doc(f"{name} · dekoder VIN", f"<h1>{name}</h1>{form}{result}")


# Photos -------------------------------------------------------------------------------------------
def png(colour, width=320, height=200, band=True):
    rgb = bytes.fromhex(colour.lstrip("#"))
    dark = bytes(v // 2 for v in rgb) if band else rgb
    raw = b"".join(b"\0" + (dark if height // 2 < y < height * 3 // 4 else rgb) * width for y in range(height))
    chunk = lambda kind, data: struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")


def by_id(portal, text):
    return next((c for c in cars(portal) if str(c["id"]) == text), None) if text else None


ROUTES = [  # host, path pattern, portal, page builder for the car in group 1
    ("www.otomoto.pl", r"/osobowe/oferta/.+-ID(\w+)\.html", "OTOMOTO", otomoto_offer),
    ("autoplac.pl", r"/oferta/.+-(\d+)", "Autoplac", autoplac_offer),
    ("motogratka.pl", r"/motoryzacja/osobowe/.+/o[ib]/(\d+)", "Gratka", gratka_offer),
    ("sprzedajemy.pl", r"/.+-nr(\d+)", "Sprzedajemy", sprzedajemy_offer),
    ("www.olx.pl", r"/d/oferta/.+-ID(\w+)\.html", "OLX", olx_offer),
    ("www.facebook.com", r"/marketplace/item/(\d+)/?", "Marketplace", marketplace_offer),
]
SEARCHES = [("www.otomoto.pl", "/osobowe", otomoto_search), ("autoplac.pl", "/oferty/samochody-osobowe", autoplac_search),
            ("motogratka.pl", "/motoryzacja/osobowe", gratka_search), ("sprzedajemy.pl", "/motoryzacja/samochody-osobowe", sprzedajemy_search),
            ("www.olx.pl", "/motoryzacja/samochody", olx_search)]
HOMES = {"www.otomoto.pl": "OTOMOTO", "www.olx.pl": "OLX", "autoplac.pl": "Autoplac", "motogratka.pl": "Gratka", "sprzedajemy.pl": "Sprzedajemy"}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body, kind="text/html; charset=utf-8"):
        body = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urlsplit(self.path)
        query = parse_qsl(url.query, keep_blank_values=True)
        if url.path == "/robots.txt":
            return self.send(200, "User-agent: *\nAllow: /\n", "text/plain; charset=utf-8")
        if host in PHOTO_HOSTS and (m := re.fullmatch(r"/photo/(\d+)\.png", url.path)):
            c = by_id(None, m.group(1))
            return self.send(200, png(c["colour"]), "image/png") if c else self.send(404, "")
        for h, pattern, portal, build in ROUTES:
            if host == h and (m := re.fullmatch(pattern, url.path)):
                c = by_id(portal, m.group(1))
                return self.send(200, build(c)) if c else self.send(404, doc("Nie znaleziono", "<h1>Ogłoszenie nie istnieje</h1>"))
        for h, prefix, build in SEARCHES:
            if host == h and (url.path == prefix or url.path.startswith(prefix + "/")):
                return self.send(200, build(url.path, query))
        if host == "www.facebook.com" and re.fullmatch(r"/marketplace/(category/[\w-]+/?)?", url.path):
            cookie = dict(p.strip().split("=", 1) for p in (self.headers.get("Cookie") or "").split(";") if "=" in p)
            return self.send(200, marketplace_search(query, {k: unquote(v) for k, v in cookie.items()}))
        if host == "www.facebook.com" and url.path.startswith("/login"):
            return self.send(200, facebook_login(query))
        if host == "tile.openstreetmap.org":
            return self.send(200, png("#f2efe9", 256, 256, False), "image/png")
        if host == "vpic.nhtsa.dot.gov" and (m := re.fullmatch(r"/api/vehicles/DecodeVinValues/(\w+)", url.path)):
            return self.send(200, nhtsa(m.group(1)), "application/json")
        if host == "ford-esklep.pl" and (m := re.fullmatch(r"/vin-img/(\w+)/0/?", url.path)):
            return self.send(200, ford_card(m.group(1)))
        if host == "www.lastvin.com" and (m := re.fullmatch(r"/(?:[a-z]{2}/)?vin/(\w+)/?", url.path)):
            return self.send(200, lastvin_card(m.group(1)))
        if host == "www.lastvin.com" and "vin" in dict(query):
            self.send_response(302)
            self.send_header("Location", "/vin/" + dict(query)["vin"].strip().upper())
            self.send_header("Content-Length", "0")
            return self.end_headers()
        if host == "www.lastvin.com" or host in DECODERS or host == "ford-esklep.pl" and url.path == "/":
            return self.send(200, decoder_page(host, dict(query).get("vin")))
        if url.path == "/" and host in HOMES:
            return self.send(200, home(HOMES[host]))
        self.send(404, doc("Nie znaleziono", "<h1>Nie znaleziono strony</h1>"))

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.headers.get("Host"), fmt % args))


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3]) if len(sys.argv) > 3 else 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
