#!/usr/bin/env python3
"""A stand-in for the venue tool that turns a venue of the game's into a model: writes a plain
stage as a glTF 2.0 binary, as VenueScene.Load reads it, with a "MARKERS" node whose groups place
the DJ, the desk, the crowd, two dancers, lights, a laser and a centre screen. It reads nothing of
the game's; a folder made with make_game_folder.py --first is taken as the first game's.

    venue_model.py GAME_FOLDER VENUE CACHE_FOLDER view3
"""
import json
import os
import struct
import sys

DJ = (0.0, 1.0, 0.0)          # the DJ stands on the stage; the crowd is towards -z


def box(x0, y0, z0, x1, y1, z1, colour, positions, colours, indices):
    first = len(positions)
    for i in range(8):
        positions.append((x1 if i & 1 else x0, y1 if i & 2 else y0, z1 if i & 4 else z0))
        colours.append(colour)
    for face in ((0, 1, 3, 2), (4, 6, 7, 5), (0, 4, 5, 1), (2, 3, 7, 6), (0, 2, 6, 4), (1, 5, 7, 3)):
        a, b, c, d = (first + k for k in face)
        indices += [a, b, c, a, c, d]


def markers():
    groups = {
        "DJPOSITION": [DJ],
        "DJ_DESK": [(0.0, 1.0, -0.6)],
        "CROWD_FRONT": [(x * 1.2, 0.0, -6.0 - z * 1.5) for x in range(-4, 5) for z in range(3)],
        "DANCER_01": [(-3.5, 1.0, 0.5)],
        "DANCER_02": [(3.5, 1.0, 0.5)],
        "LIGHT_TOP": [(x, 6.0, -1.0) for x in (-4.0, 0.0, 4.0)],
        "LIGHT_FOOT": [(-2.0, 1.0, -2.5), (2.0, 1.0, -2.5)],
        "LASER_01": [(0.0, 5.0, 3.0)],
        "VSCREEN_CENTRE": [(0.0, 4.5, 4.0)],
    }
    nodes = [{"name": "MARKERS", "children": []}]
    for name, places in groups.items():
        group = {"name": name, "children": []}
        nodes[0]["children"].append(len(nodes))
        nodes.append(group)
        for i, at in enumerate(places):
            group["children"].append(len(nodes))
            nodes.append({"name": "%s_%02d" % (name, i), "translation": list(at)})
    return nodes


def glb():
    positions, colours, indices = [], [], []
    box(-20, -0.1, -20, 20, 0, 20, (0.15, 0.15, 0.18), positions, colours, indices)     # the floor
    box(-6, 0, -2, 6, 1, 3, (0.35, 0.3, 0.4), positions, colours, indices)              # the stage
    box(-0.8, 1, -0.9, 0.8, 1.9, -0.3, (0.6, 0.4, 0.2), positions, colours, indices)    # the desk
    box(-5, 2, 4, 5, 7, 4.3, (0.2, 0.25, 0.5), positions, colours, indices)             # the screen wall
    pos = b"".join(struct.pack("<3f", *p) for p in positions)
    col = b"".join(struct.pack("<3f", *c) for c in colours)
    idx = struct.pack("<%dH" % len(indices), *indices)
    idx += b"\0" * (-len(idx) % 4)
    bin_chunk = pos + col + idx
    low = [min(p[k] for p in positions) for k in range(3)]
    high = [max(p[k] for p in positions) for k in range(3)]
    nodes = markers() + [{"name": "STAGE", "mesh": 0}]
    doc = {
        "asset": {"version": "2.0"},
        "scene": 0,
        "scenes": [{"nodes": [0, len(nodes) - 1]}],
        "nodes": nodes,
        "meshes": [{"primitives": [{"attributes": {"POSITION": 0, "COLOR_0": 1}, "indices": 2}]}],
        "buffers": [{"byteLength": len(bin_chunk)}],
        "bufferViews": [
            {"buffer": 0, "byteOffset": 0, "byteLength": len(pos)},
            {"buffer": 0, "byteOffset": len(pos), "byteLength": len(col)},
            {"buffer": 0, "byteOffset": len(pos) + len(col), "byteLength": len(indices) * 2},
        ],
        "accessors": [
            {"bufferView": 0, "componentType": 5126, "count": len(positions), "type": "VEC3", "min": low, "max": high},
            {"bufferView": 1, "componentType": 5126, "count": len(colours), "type": "VEC3"},
            {"bufferView": 2, "componentType": 5123, "count": len(indices), "type": "SCALAR"},
        ],
    }
    text = json.dumps(doc).encode("utf-8")
    text += b" " * (-len(text) % 4)
    body = struct.pack("<I4s", len(text), b"JSON") + text + struct.pack("<I4s", len(bin_chunk), b"BIN\0") + bin_chunk
    return struct.pack("<4sII", b"glTF", 2, 12 + len(body)) + body


def main():
    game, venue, cache = sys.argv[1], sys.argv[2], sys.argv[3]
    first = os.path.exists(os.path.join(game, "first-game"))
    os.makedirs(cache, exist_ok=True)
    with open(os.path.join(cache, ("DJ Hero 1 " if first else "") + venue + " view3.glb"), "wb") as f:
        f.write(glb())


if __name__ == "__main__":
    main()
