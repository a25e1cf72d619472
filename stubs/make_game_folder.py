#!/usr/bin/env python3
"""A stand-in game folder: writes FOLDER/DISC0.IMG, an FSG volume whose FAR\\HUD_Common.far holds
an FSAR archive of the HUD textures that GameArt keeps, each a blank placeholder of one plain
colour and alpha (no art of the game's). Written from GameArt's reader alone.

    python3 make_game_folder.py FOLDER [--first]

--first marks the folder as the first game's (for the venue tools' stand-ins).
"""
import os
import struct
import sys
import zlib

# name: (width, height, format, compressed, (a, r, g, b)); 3 is 32-bit ARGB, 5 DXT1, 7 and 9 DXT5
TEXTURES = {
    "dj2streams": (1024, 128, 3, True, (255, 170, 80, 0)),
    "hud_2d_catchers": (1024, 512, 5, True, (255, 120, 120, 130)),
    "hud_djh2_gems": (256, 256, 7, False, (230, 255, 255, 255)),
    "djh2_record_grooves": (256, 256, 3, False, (255, 90, 90, 100)),
    "dj2_heldnote_plinths": (256, 256, 5, False, (255, 200, 200, 200)),
    "hud_fss_scratch_bases": (128, 128, 3, True, (200, 150, 150, 150)),
    "djh2_bar_markers": (64, 64, 3, False, (255, 255, 255, 255)),
    "hud_fss_bases": (128, 128, 9, True, (180, 160, 160, 160)),
    "djh2_euphoria_filaments": (128, 256, 9, False, (160, 120, 200, 255)),
    "hud_2d_euphoriaglow": (64, 64, 7, True, (128, 60, 170, 255)),
    "dj2plinths": (128, 256, 3, True, (255, 180, 180, 185)),
    "dj2specialxfades": (128, 128, 5, False, (255, 255, 200, 60)),
    "hud_perfects": (64, 64, 3, False, (255, 255, 230, 120)),
    "hud_2d_catchers_shockwave": (64, 64, 5, True, (255, 200, 230, 255)),
}


def name_hash(path):
    """GameArt.Hash: the archive's key of a path, upper-cased with \\ as /."""
    h = 2166136261
    for ch in path.lstrip("\\/"):
        c = ord(ch)
        if ord("a") <= c <= ord("z"):
            c -= 32
        elif ch == "\\":
            c = ord("/")
        h = ((h * 1677619) & 0xFFFFFFFF) ^ c
    return h


def rgb565(r, g, b):
    return (r * 31 // 255) << 11 | (g * 63 // 255) << 5 | (b * 31 // 255)


def words(*values):
    """16-bit words, big-endian, as GameArt reads a block."""
    return struct.pack(">%dH" % len(values), *values)


def fsm(width, height, fmt, colour):
    a, r, g, b = colour
    blocks = ((width + 3) // 4) * ((height + 3) // 4)
    if fmt == 3:
        pixels = bytes((a, r, g, b)) * (width * height)
    elif fmt == 5:
        # both end colours the same and every index 0: the plain colour, opaque
        pixels = words(rgb565(r, g, b), rgb565(r, g, b), 0, 0) * blocks
    else:
        # alpha index 0 everywhere is the first alpha end point
        pixels = (words(a, 0, 0, 0) + words(rgb565(r, g, b), rgb565(r, g, b), 0, 0)) * blocks
    return struct.pack(">HHII", width, height, 0, fmt) + bytes(8) + pixels


def far(files):
    """An FSAR archive: 288-byte entries from 32, the data from the base given at 8."""
    base = 32 + 288 * len(files)
    entries, data = b"", b""
    for name, body, compressed in files:
        stored = zlib.compress(body) if compressed else body
        entry = name.encode("ascii").ljust(260, b"\0")
        entry += struct.pack(">IIIIII", len(data), len(body), len(stored), 0, len(data), 2 if compressed else 0)
        entries += entry.ljust(288, b"\0")
        data += stored
    return b"FSAR" + struct.pack(">III", 0, base, len(files)) + bytes(16) + entries + data


def volume(files):
    """An FSG volume: the root count at 44, entries of hash and table position from 56, each
    table entry a 1 KiB block index and a byte size, the data from 262144."""
    head = bytearray(262144)
    head[0:15] = b"FSG-FILE-SYSTEM"
    struct.pack_into(">I", head, 44, len(files))
    table = 56 + 8 * len(files)
    data, block = b"", 0
    for i, (path, body) in enumerate(files):
        struct.pack_into(">II", head, 56 + 8 * i, name_hash(path), table + 8 * i)
        struct.pack_into(">II", head, table + 8 * i, block, len(body))
        body = body.ljust((len(body) + 1023) // 1024 * 1024, b"\0")
        data += body
        block += len(body) // 1024
    return bytes(head) + data


def main():
    folder = sys.argv[1]
    os.makedirs(folder, exist_ok=True)
    textures = [(name + ".fsm", fsm(w, h, fmt, colour), packed) for name, (w, h, fmt, packed, colour) in TEXTURES.items()]
    with open(os.path.join(folder, "DISC0.IMG"), "wb") as f:
        f.write(volume([("FAR\\HUD_Common.far", far(textures))]))
    if "--first" in sys.argv[2:]:
        open(os.path.join(folder, "first-game"), "w").close()


if __name__ == "__main__":
    main()
