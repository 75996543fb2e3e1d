#!/usr/bin/env python3
"""Stand-in writer for the MegaGuard PC's Config.mdb, for tests and runs.

The real MegaGuard PC keeps its configuration in a Microsoft Access 2000
(Jet4) file, Config.mdb.  No package here writes .mdb files, so this script
writes a small one from a readable JSON rows file, following the format notes
in mdbtools' HACKING.md.  It supports only what FleetViewClient needs:
  * the tables in TABLES below, with nullable Long Integer and Text columns;
  * a handful of rows (each table's rows must fit in one 4 KB data page);
  * no indexes, memos or properties;
  * a minimal MSysObjects catalog so mdbtools (mdb-tables, mdb-export, the
    ODBC driver) can list and read the tables.

Usage: python3 make_config_mdb.py config_rows.json OUTPUT.mdb
"""
import json
import struct
import sys

PG = 4096                                   # Jet4 page size
LONG, INT, TEXT, OLE = 0x04, 0x03, 0x0A, 0x0B  # column types
FIXED = {LONG: 4, INT: 2}                   # fixed-length types and their sizes

# Table name -> [(column name, type, max characters for Text)], in column order.
TABLES = {
    "Channels": [("Number", LONG, 0), ("TagName", TEXT, 10),
                 ("Description", TEXT, 40), ("Group1", LONG, 0),
                 ("Group2", LONG, 0), ("Group3", LONG, 0), ("Group4", LONG, 0)],
    "GroupsGeneral": [("Number", LONG, 0), ("Name", TEXT, 40)],
}
# The part of the system catalog that mdbtools reads (always on page 2).
MSYS_COLS = [("Id", LONG, 0), ("Name", TEXT, 255), ("Type", INT, 0),
             ("Flags", LONG, 0), ("LvProp", OLE, 0)]
MSYS_HIDDEN = 0x80000002 - (1 << 32)        # system-table flags, as signed Long


def rc4(key, data):
    """RC4, used by Jet to obscure part of the database definition page."""
    s, j = list(range(256)), 0
    for i in range(256):
        j = (j + s[i] + key[i % len(key)]) % 256
        s[i], s[j] = s[j], s[i]
    out, i, j = bytearray(), 0, 0
    for b in data:
        i = (i + 1) % 256
        j = (j + s[i]) % 256
        s[i], s[j] = s[j], s[i]
        out.append(b ^ s[(s[i] + s[j]) % 256])
    return bytes(out)


def header_page():
    """Page 0: Jet4 database definition page, not encrypted (db key 0)."""
    pg = bytearray(PG)
    pg[0:4] = b"\x00\x01\x00\x00"
    pg[4:20] = b"Standard Jet DB\x00"
    struct.pack_into("<I", pg, 0x14, 1)          # Jet version: 1 = Jet4
    struct.pack_into("<H", pg, 0x6E, 0x0409)     # sort order: General
    # bytes 0x18..0x98 are stored RC4-masked with a fixed key
    pg[0x18:0x98] = rc4(b"\xc7\xda\x39\x6b", bytes(pg[0x18:0x98]))
    return bytes(pg)


def layout(cols):
    """Per column: (number, name, type, byte length, fixed offset, var index)."""
    out, foff, vidx = [], 0, 0
    for num, (name, typ, chars) in enumerate(cols):
        if typ in FIXED:
            out.append((num, name, typ, FIXED[typ], foff, None))
            foff += FIXED[typ]
        else:
            out.append((num, name, typ, chars * 2, 0, vidx))
            vidx += 1
    return out


def ucs2(s):
    return s.encode("utf-16-le")


def tdef_page(cols, nrows, system, used_map, free_map):
    """Table definition page (type 0x02) without indexes."""
    lay = layout(cols)
    nvar = sum(1 for c in lay if c[5] is not None)
    body = struct.pack("<IIIB3sI8sBHHHIIII", 0, nrows, 0, 0, b"", 0, b"",
                       0x53 if system else 0x4E, len(cols), nvar, len(cols),
                       0, 0, used_map, free_map)
    for num, name, typ, length, foff, vidx in lay:
        body += struct.pack("<BIHHHHHBBIHH", typ, 0, num, vidx or 0, num,
                            0x0409 if typ == TEXT else 0, 0,
                            0x13 if vidx is None else 0x12,  # fixed / variable
                            0, 0, foff, length)
    for c in lay:
        body += struct.pack("<H", len(ucs2(c[1]))) + ucs2(c[1])
    body += b"\xff\xff"                              # end of definition
    size = 8 + 4 + len(body)
    if size > PG:
        sys.exit("table definition too large")
    pg = struct.pack("<BBHII", 0x02, 0x01, PG - size, 0, size) + body
    return pg + bytes(PG - len(pg))


def encode_row(cols, values):
    """Jet4 row: column count, fixed data, variable data, eod, offsets, nulls."""
    lay = layout(cols)
    fixed = bytearray(sum(c[3] for c in lay if c[5] is None))
    var, offsets = b"", []
    nulls = bytearray((len(lay) + 7) // 8)
    for num, name, typ, length, foff, vidx in lay:
        v = values.get(name)
        if vidx is None:
            if v is not None:
                fmt = "<i" if typ == LONG else "<h"
                struct.pack_into(fmt, fixed, foff, int(v))
        else:
            offsets.append(2 + len(fixed) + len(var))
            if v is not None:
                if len(v) > length // 2:
                    sys.exit("%s=%r longer than %d chars" % (name, v, length // 2))
                var += ucs2(v)
        if v is not None:
            nulls[num // 8] |= 1 << (num % 8)      # 1 = not null
    row = struct.pack("<H", len(lay)) + fixed + var
    row += struct.pack("<H", len(row))             # eod
    for off in reversed(offsets):
        row += struct.pack("<H", off)
    return row + struct.pack("<H", len(offsets)) + bytes(nulls)


def data_page(owner, rows):
    """Data page (type 0x01): row offset table at the top, rows from the end."""
    pg = bytearray(PG)
    end, offs = PG, []
    for r in rows:
        end -= len(r)
        pg[end:end + len(r)] = r
        offs.append(end)
    free = end - (14 + 2 * len(rows))
    if free < 0:
        sys.exit("rows do not fit in one page")
    struct.pack_into("<BBHIIH", pg, 0, 0x01, 0x01, free, owner, 0, len(rows))
    for i, off in enumerate(offs):
        struct.pack_into("<H", pg, 14 + 2 * i, off)
    return bytes(pg)


def usage_map(page):
    """Type 0 page usage map (start page 0, 64 bitmap bytes) with one page set."""
    bitmap = bytearray(64)
    bitmap[page // 8] |= 1 << (page % 8)
    return b"\x00" + struct.pack("<I", 0) + bytes(bitmap)


def build(tables):
    # Page layout: 0 header, 1 usage maps, 2/3 MSysObjects def/data,
    # then for each user table a definition page and a data page.
    names = list(tables)
    defs = [("MSysObjects", MSYS_COLS, True)] + [(n, TABLES[n], False) for n in names]
    catalog = [{"Id": 2, "Name": "MSysObjects", "Type": 1, "Flags": MSYS_HIDDEN}]
    catalog += [{"Id": 4 + 2 * i, "Name": n, "Type": 1, "Flags": 0}
                for i, n in enumerate(names)]
    content = [catalog] + [tables[n] for n in names]
    maps, pages = [], []
    for i, ((name, cols, system), rows) in enumerate(zip(defs, content)):
        tdef_pg = 2 + 2 * i
        maps += [usage_map(tdef_pg + 1), usage_map(tdef_pg + 1)]  # used, free
        used_ptr, free_ptr = (1 << 8) | (2 * i), (1 << 8) | (2 * i + 1)
        pages.append(tdef_page(cols, len(rows), system, used_ptr, free_ptr))
        pages.append(data_page(tdef_pg, [encode_row(cols, r) for r in rows]))
    return header_page() + data_page(0, maps) + b"".join(pages)


def main():
    if len(sys.argv) != 3:
        sys.exit("usage: make_config_mdb.py config_rows.json OUTPUT.mdb")
    with open(sys.argv[1], encoding="utf-8") as f:
        tables = json.load(f)
    unknown = [n for n in tables if n not in TABLES]
    if unknown:
        sys.exit("unknown tables: %s" % ", ".join(unknown))
    for name, rows in tables.items():
        cols = {c[0] for c in TABLES[name]}
        for r in rows:
            if set(r) - cols:
                sys.exit("%s: unknown columns %s" % (name, sorted(set(r) - cols)))
    with open(sys.argv[2], "wb") as f:
        f.write(build(tables))


if __name__ == "__main__":
    main()
