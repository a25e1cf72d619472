/* A stand-in for the sound device: winmm's mciSendStringW, built as libwinmm.so so that Mono
   loads it for "winmm.dll" where there is no winmm. It plays no sound. Per alias it keeps what
   the editor's own MCI commands set, and answers "status A position" from a clock: where the
   play started, plus the time since then times speed / 1000, held at "to", frozen while paused.
   Anything else, or an alias that isn't open, gets an empty reply. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_DEVICES 64

typedef struct {
    char alias[64];
    int open, playing, speed, volume;
    double position, to, since;   /* position (ms) when the clock last started, "to" or -1 */
} Device;

static Device devices[MAX_DEVICES];

static double Now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

static double Position(Device *d)
{
    double p = d->position;
    if (d->playing) p += (Now() - d->since) * d->speed / 1000.0;
    if (d->to >= 0 && p > d->to) p = d->to;
    return p;
}

/* freezes the clock at the present position */
static void Hold(Device *d)
{
    d->position = Position(d);
    d->since = Now();
}

static Device *Find(const char *alias)
{
    for (int i = 0; i < MAX_DEVICES; i++)
        if (devices[i].open && strcmp(devices[i].alias, alias) == 0) return &devices[i];
    return NULL;
}

/* splits the command into words; a quoted path stays one word */
static int Words(char *s, char **w, int max)
{
    int n = 0;
    while (*s && n < max)
    {
        while (*s == ' ') s++;
        if (!*s) break;
        if (*s == '"') { w[n++] = ++s; while (*s && *s != '"') s++; }
        else { w[n++] = s; while (*s && *s != ' ') s++; }
        if (*s) *s++ = 0;
    }
    return n;
}

int mciSendStringW(const uint16_t *command, uint16_t *buffer, unsigned size, void *callback)
{
    char text[1024], reply[32] = "";
    char *w[16];
    int i = 0;
    (void)callback;
    /* the editor's commands are ASCII but for the path, which is only kept */
    for (; command[i] && i < (int)sizeof text - 1; i++) text[i] = command[i] < 128 ? (char)command[i] : '?';
    text[i] = 0;
    int n = Words(text, w, 16);
    if (n >= 2 && strcmp(w[0], "close") == 0)
    {
        for (i = 0; i < MAX_DEVICES; i++)
            if (devices[i].open && (strcmp(w[1], "all") == 0 || strcmp(devices[i].alias, w[1]) == 0)) devices[i].open = 0;
    }
    else if (n >= 6 && strcmp(w[0], "open") == 0 && strcmp(w[n - 2], "alias") == 0 && strlen(w[n - 1]) < 64)
    {
        Device *d = Find(w[n - 1]);
        for (i = 0; !d && i < MAX_DEVICES; i++) if (!devices[i].open) d = &devices[i];
        if (!d) return 1;
        memset(d, 0, sizeof *d);
        strcpy(d->alias, w[n - 1]);
        d->open = 1; d->speed = 1000; d->volume = 1000; d->to = -1;
    }
    else if (n >= 2)
    {
        Device *d = Find(w[1]);
        if (!d) return 1;
        if (n >= 4 && strcmp(w[0], "set") == 0 && strcmp(w[2], "speed") == 0) { Hold(d); d->speed = atoi(w[3]); }
        else if (n >= 5 && strcmp(w[0], "setaudio") == 0 && strcmp(w[2], "volume") == 0) d->volume = atoi(w[4]);
        else if (strcmp(w[0], "play") == 0)
        {
            Hold(d);
            d->to = -1;
            for (i = 2; i + 1 < n; i += 2)
                if (strcmp(w[i], "from") == 0) d->position = atof(w[i + 1]);
                else if (strcmp(w[i], "to") == 0) d->to = atof(w[i + 1]);
            d->playing = 1;
        }
        else if (strcmp(w[0], "pause") == 0) { Hold(d); d->playing = 0; }
        else if (n >= 3 && strcmp(w[0], "status") == 0 && strcmp(w[2], "position") == 0)
            snprintf(reply, sizeof reply, "%d", (int)Position(d));
    }
    for (i = 0; reply[i] && i + 1 < (int)size; i++) buffer[i] = (uint16_t)reply[i];
    if (size > 0) buffer[i] = 0;
    return 0;
}
