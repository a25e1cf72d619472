#!/usr/bin/env python3
"""A stand-in for the venue tool that reads the game's people: writes a DJVA file as
VenueActors.Load reads it - a plain model (one bone, a few triangles, no texture) placed as the DJ
at the stand-in stage's DJ position (venue_model.py), two dancers with a normal and a euphoria
clip, some crowd members with a clip per crowd level, and the DJ's clips, "dj " and each move that
DjMoves can name. It reads nothing of the game's; the same file for either game.

    venue_actors.py GAME_FOLDER VENUE DJ DECK PATH
    venue_actors.py GAME_FOLDER VENUE djh1 DJ PATH
"""
import math
import struct
import sys

DJ = (0.0, 100.0, 0.0)      # venue_model.py's DJ, times 100; the crowd is towards -z
MOVES = (["button_c_rh_" + k for k in ("1", "2", "3", "12", "13", "23", "123", "idle")]
         + ["scratch_c_%s_%s_%s_01" % (h, h[0] + "d", d) for h in ("lh", "rh") for d in ("up", "down")]
         + ["xfade_c_lh_%s_to_%s" % (a, b) for a in "lmr" for b in "lmr" if a != b]
         + ["xfade_c_lh_l_idle", "xfade_c_lh_r_idle", "xfade_stab_c_lh_left", "xfade_stab_c_lh_right", "idle_no_music"])


def text(s):
    return struct.pack("<H", len(s)) + s.encode("ascii")


def floats(values):
    return struct.pack("<%df" % len(values), *values)


def place(x, y, z):
    return [1, 0, 0, x, 0, 1, 0, y, 0, 0, 1, z]


def model():
    """A person-sized pyramid (in the model's units times 100) on one bone."""
    pos = [-25, 0, -15, 25, 0, -15, 25, 0, 15, -25, 0, 15, 0, 175, 0]
    idx = [0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4, 0, 2, 1, 0, 3, 2]
    out = text("person") + struct.pack("<I", 1) + text("root") + floats(place(0, 0, 0)) + struct.pack("<I", 1)
    out += struct.pack("<iI", -1, 5) + floats(pos) + floats([0.5] * 10) + bytes(20) + floats([1, 0, 0, 0] * 5)
    return out + struct.pack("<I", len(idx)) + struct.pack("<%di" % len(idx), *idx)


def clip(name, sway, bounce, frames=12):
    """The root bone swaying and bouncing, one cycle over the clip."""
    world = []
    for f in range(frames):
        a = 2 * math.pi * f / frames
        world += place(sway * math.sin(a), bounce * abs(math.sin(a)), 0)
    return text(name) + struct.pack("<fII", 24, frames, 1) + text("root") + floats(world)


def actor(kind, at, anims):
    return text(kind) + struct.pack("<i", 0) + floats(place(*at)) + struct.pack("<I", len(anims)) + struct.pack("<%di" % len(anims), *anims)


def main():
    clips = [clip("dancer normal", 10, 5), clip("dancer euphoria", 20, 25)]
    clips += [clip("crowd level %d" % level, 0, 5 + 15 * level) for level in range(3)]
    clips += [clip("dj " + move, 4 if "idle" in move else 12, 2) for move in MOVES]
    actors = [actor("dj", DJ, list(range(5, len(clips)))),
              actor("dancer", (-350, 100, 50), [0, 1]), actor("dancer", (350, 100, 50), [0, 1])]
    actors += [actor("crowd", (x * 120, 0, -600 - z * 150), [2, 3, 4]) for x in range(-4, 5) for z in range(3)]
    with open(sys.argv[-1], "wb") as f:
        f.write(b"DJVA" + struct.pack("<II", 1, 0) + struct.pack("<I", 1) + model()
                + struct.pack("<I", len(clips)) + b"".join(clips) + struct.pack("<I", len(actors)) + b"".join(actors))


if __name__ == "__main__":
    main()
