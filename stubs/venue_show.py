#!/usr/bin/env python3
"""A stand-in for the venue tool that reads the game's own camera shots: writes
{"cameras": {shot: [takes]}} as the venue view's ReadCams reads it, a take for a few of the
show's camera shots, each with players, fps, file and frames of eye, target (the model's units
times 100) and field of view, aimed at the stand-in stage's DJ (venue_model.py). It reads nothing
of the game's.

    venue_show.py GAME_FOLDER VENUE JSON_PATH
"""
import json
import sys

DJ = (0.0, 100.0, 0.0)      # venue_model.py's DJ, times 100; the crowd is towards -z


def take(name, eye_from, eye_to, fov_from, fov_to, frames=60):
    rows = []
    for f in range(frames):
        s = f / (frames - 1)
        eye = [a + (b - a) * s for a, b in zip(eye_from, eye_to)]
        rows.append(eye + [DJ[0], DJ[1] + 40, DJ[2]] + [fov_from + (fov_to - fov_from) * s])
    return {"players": 1, "fps": 30, "file": name, "frames": rows}


def main():
    cameras = {
        "DJ Front Still": [take("dj_front_still", (0, 170, -400), (0, 170, -400), 50, 50)],
        "DJ Front Dolly": [take("dj_front_dolly", (0, 170, -500), (0, 170, -300), 50, 50)],
        "Long Still": [take("long_still", (0, 400, -1400), (0, 400, -1400), 45, 45)],
        "Mid Linear Dolly": [take("mid_dolly_a", (-300, 250, -700), (300, 250, -700), 55, 55),
                             take("mid_dolly_b", (300, 250, -700), (-300, 250, -700), 55, 55)],
        "Decks Still": [take("decks_still", (0, 180, -130), (0, 180, -130), 60, 60)],
        "Special 03 - Pulse Zoom": [take("pulse_zoom", (0, 250, -600), (0, 250, -600), 70, 30)],
    }
    with open(sys.argv[3], "w") as f:
        json.dump({"cameras": cameras}, f)


if __name__ == "__main__":
    main()
