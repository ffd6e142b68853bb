#!/usr/bin/env python3
"""TorsaLio's translation tool.

    python3 tools/l10n_tool.py extract

scans the three src folders for the strings handed to L.T, L.C, L.Tn, L.N and L.NC (and to the bare
T, C, Tn, N, NC in files that say `using static TorsaLio.L10n.L;`, and {L10n:T '…'} in .axaml) and writes the English template
TorsaLio.Core/Resources/L10n/en.pot, which TorsaLio.Core embeds and `TorsaLio --l10n` checks each
catalogue against. Keys follow L.cs: the English text is the msgid; C and NC add the context as
msgctxt; Tn keys its plural entry by the English singular, with the plural as msgid_plural.
"""
import os
import re
import sys

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
SOURCES = ["TorsaLio.Core/src", "TorsaLio.UI/src", "TorsaLio/src"]
TEMPLATE = "TorsaLio.Core/Resources/L10n/en.pot"
CALL = re.compile(r"(?<![\w.])(?:((?:\w+\.)*L)\.)?(T|C|Tn|N|NC)\s*\(")
ESCAPES = {"n": "\n", "t": "\t", "r": "\r", "0": "\0", "a": "\a", "b": "\b", "f": "\f", "v": "\v",
           "\\": "\\", "'": "'", '"': '"'}


def code_mask(src):
    """True for each character of code: False in comments and in the text of string and char literals
    (an interpolated string's holes are code), so calls are found only where they run."""
    n, mask = len(src), [True] * len(src)

    def blank(a, b):
        for k in range(a, min(b, n)):
            mask[k] = False

    def code(i, hole):
        depth = 0
        while i < n:
            c = src[i]
            if src.startswith("//", i) or src.startswith("/*", i):
                end = src.find("\n", i) if src[i + 1] == "/" else src.find("*/", i + 2) + 2
                end = n if end < 0 or end == 1 else end
                blank(i, end)
                i = end
                continue
            m = re.match(r"(\$+@?|@\$*)?(\"+|')", src[i:i + 12])
            if m and not (m.group(1) and m.group(2) == "'") and (i == 0 or not (src[i - 1].isalnum() or src[i - 1] == "_") or not m.group(1)):
                i = literal(i + len(m.group(1) or ""), "$" in (m.group(1) or ""), "@" in (m.group(1) or ""))
                continue
            if c == "{":
                depth += 1
            elif c == "}":
                if hole and depth == 0:
                    return i
                depth -= 1
            i += 1
        return n

    def literal(i, interp, verbatim):
        quote = src[i]
        if src.startswith('\"\"\"', i):
            q = i
            while q < n and src[q] == '"':
                q += 1
            fence, j = src[i:q], q
        else:
            fence, j = quote, i + 1
        start = i
        while j < n:
            if interp and src[j] == "{":
                if src.startswith("{{", j) and len(fence) == 1:
                    j += 2
                    continue
                blank(start, j + 1)
                j = code(j + 1, True)
                start = j
            elif len(fence) == 1 and not verbatim and src[j] == "\\":
                j += 1
            elif src.startswith(fence, j):
                if verbatim and src.startswith('\"\"', j):
                    j += 1
                else:
                    blank(start, j + len(fence))
                    return j + len(fence)
            j += 1
        blank(start, n)
        return n

    code(0, False)
    return mask


def read_literal(src, i, verbatim=False):
    """Reads the string (or char) literal whose opening quote is at i: (its text, the index after it)."""
    n = len(src)
    if src.startswith('"""', i):
        q = i
        while q < n and src[q] == '"':
            q += 1
        fence = src[i:q]
        end = src.find(fence, q)
        end = n if end < 0 else end
        body = src[q:end]
        if "\n" in body:  # a multi-line raw string: the closing line's indent is removed from each line
            lines = body.split("\n")[1:]
            indent = len(lines[-1]) - len(lines[-1].lstrip()) if not lines[-1].strip() else 0
            body = "\n".join(l[indent:] for l in lines[:-1])
        return body, end + len(fence)
    quote, out, j = src[i], [], i + 1
    while j < n:
        c = src[j]
        if verbatim and c == '"':
            if src.startswith('""', j):
                out.append('"')
                j += 2
                continue
            return "".join(out), j + 1
        if not verbatim and c == "\\" and j + 1 < n:
            d = src[j + 1]
            if d in "uUx":
                m = re.match(r"[0-9a-fA-F]{1,8}", src[j + 2:j + (10 if d == "U" else 6)])
                digits = m.group(0) if m else ""
                digits = digits[:4] if d == "u" else digits
                out.append(chr(int(digits, 16)) if digits else d)
                j += 2 + len(digits)
            else:
                out.append(ESCAPES.get(d, d))
                j += 2
            continue
        if c == quote or (c == "\n" and not verbatim):
            return "".join(out), j + 1
        out.append(c)
        j += 1
    return "".join(out), n


def literal_arg(src, i):
    """A plain string argument at i, literals joined by +: (text, index after it), or (None, i) for anything else."""
    parts, j = [], i
    while True:
        while j < len(src) and src[j].isspace():
            j += 1
        if src.startswith('@"', j):
            text, j = read_literal(src, j + 1, verbatim=True)
        elif src.startswith('"', j):
            text, j = read_literal(src, j)
        else:
            return None, i
        parts.append(text)
        k = j
        while k < len(src) and src[k].isspace():
            k += 1
        if k < len(src) and src[k] == "+" and re.match(r'\+\s*@?"', src[k:]):
            j = k + 1
            continue
        if k < len(src) and src[k] in ",)":
            return "".join(parts), k
        return None, i  # a literal followed by more expression: not a fixed key


def skip_arg(src, i, mask):
    """The index of the comma that ends the (code) argument starting at i, or None."""
    depth = 0
    for j in range(i, len(src)):
        if not mask[j]:
            continue
        c = src[j]
        if c in "([{":
            depth += 1
        elif c in ")]}":
            if depth == 0:
                return None
            depth -= 1
        elif c == "," and depth == 0:
            return j
    return None


def comma(src, i):
    while i < len(src) and src[i].isspace():
        i += 1
    return i + 1 if i < len(src) and src[i] == "," else None


def entries_of(path, rel):
    src = open(path, encoding="utf-8-sig").read()
    bare = "using static TorsaLio.L10n.L;" in src
    mask = code_mask(src)
    for m in CALL.finditer(src):
        if not mask[m.start()] or (m.group(1) is None and not bare):
            continue
        line = src.count("\n", 0, m.start()) + 1
        name, at = m.group(2), m.end()
        ctx = plural = None
        if name in ("C", "NC"):
            ctx, at = literal_arg(src, at)
            at = comma(src, at) if ctx is not None else None
        elif name == "Tn":
            cut = skip_arg(src, at, mask)
            at = cut + 1 if cut is not None else None
        if at is None:
            continue
        msgid, at = literal_arg(src, at)
        if not msgid:
            continue
        if name == "Tn":
            after = comma(src, at)
            plural = literal_arg(src, after)[0] if after is not None else None
            if plural is None:
                continue
        yield (ctx, msgid, plural), "%s:%d" % (rel, line)


def markup_entries(path, rel):
    # {L10n:T 'English'} in .axaml puts L.T's string into the markup (TExtension).
    src = open(path, encoding="utf-8-sig").read()
    for m in re.finditer(r"\{\w+:T\s+'([^']+)'\s*\}", src):
        yield (None, m.group(1).replace("&amp;", "&").replace("&lt;", "<").replace("&gt;", ">").replace("&quot;", '"'), None), \
            "%s:%d" % (rel, src.count("\n", 0, m.start()) + 1)


def quote(s):
    # As Catalog.Quote writes a value; a text with line breaks is split after each one, as gettext does.
    esc = lambda t: '"' + t.replace("\\", "\\\\").replace('"', '\\"').replace("\n", "\\n").replace("\t", "\\t").replace("\r", "") + '"'
    pieces = re.findall(r"[^\n]*\n|[^\n]+$", s)
    return esc(s) if len(pieces) < 2 else '""\n' + "\n".join(esc(p) for p in pieces)


def extract():
    found = {}
    for folder in SOURCES:
        for base, dirs, files in os.walk(os.path.join(ROOT, folder)):
            dirs.sort()
            for f in sorted(files):
                path = os.path.join(base, f)
                scan = entries_of if f.endswith(".cs") else markup_entries if f.endswith(".axaml") else None
                if scan:
                    for key, where in scan(path, os.path.relpath(path, ROOT)):
                        found.setdefault(key, []).append(where)
    out = ['msgid ""', 'msgstr ""', '"Project-Id-Version: TorsaLio\\n"', '"Language: en\\n"',
           '"MIME-Version: 1.0\\n"', '"Content-Type: text/plain; charset=UTF-8\\n"',
           '"Content-Transfer-Encoding: 8bit\\n"', '"Plural-Forms: nplurals=2; plural=(n != 1);\\n"', ""]
    for (ctx, msgid, plural), refs in found.items():
        out += ["#: " + " ".join(refs[:5])]
        if "{0" in msgid or "{1" in msgid:
            out.append("#, csharp-format")
        if ctx is not None:
            out.append("msgctxt " + quote(ctx))
        out.append("msgid " + quote(msgid))
        if plural is None:
            out.append('msgstr ""')
        else:
            out += ["msgid_plural " + quote(plural), 'msgstr[0] ""', 'msgstr[1] ""']
        out.append("")
    target = os.path.join(ROOT, TEMPLATE)
    os.makedirs(os.path.dirname(target), exist_ok=True)
    with open(target, "w", encoding="utf-8", newline="\n") as f:
        f.write("\n".join(out))
    print("%s: %d strings" % (TEMPLATE, len(found)))


if __name__ == "__main__":
    if sys.argv[1:2] != ["extract"]:
        sys.exit("usage: python3 tools/l10n_tool.py extract")
    extract()
