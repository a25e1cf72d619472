/*
 * Builds the files for a custom song from a SongProject, in two folder layouts (DJH2 and DJH1).
 * These are big-endian binary note and show charts with a CRC-32 header, an FSB4 container of
 * interleaved MP3 frames, and text, CSV and XML info files. Records turns the project's notes into
 * chart records, using FadeMarkers to resolve free fades into lane markers. Chart serialises those
 * records with string records for the artist and sections, while Djh1DjChart filters and renumbers
 * the same records for Fsgmub. ShowRecords gathers camera, light, effect and crowd records for
 * VisualBytes, GuitarNotes derives missing guitar difficulties from the one above, and ImportChart
 * reads guitar notes from a .chart text file. Every binary writer shares Be32, FloatBits and the
 * lazily built CRC table, and bar positions count four beats per bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Holds only static members; the one piece of shared state is the CRC table.
/// </summary>
internal static class SongExport {
    /// <summary>
    /// Note and record type codes, written unchanged into the type field of chart records; the
    /// exporters also count by range, so taps must stay at or below TAP_R and UP_G to ANY_B and
    /// CF_RIGHT to CF_LEFT must stay contiguous.
    /// </summary>
    public const int TAP_G = 0, TAP_B = 1, TAP_R = 2;
    public const int UP_G = 3, UP_B = 4, DOWN_G = 5, DOWN_B = 6, ANY_G = 7, ANY_B = 8;
    public const int CF_RIGHT = 9, CF_CENTRE = 10, CF_LEFT = 11;
    public const int FX_G = 12, FX_B = 13;
    /// <summary>
    /// Orchestra-hit codes; Records cuts a 1/16-bar gap into the crossfade lanes at each, and
    /// Djh1DjChart rewrites them to the matching CF lane codes.
    /// </summary>
    public const int SPIKE_L = 27, SPIKE_R = 28, SPIKE_C = 29;
    public const int EUPHORIA = 15, FREESTYLE = 16, FREE_FADE = 17;
    public const int ZONE_G = 20, ZONE_B = 21, FX_ALL = 22;
    /// <summary>
    /// Free scratch notes; Records turns each into a freestyle record carrying its deck's sample
    /// number plus a scratch zone, and also reuses these two codes for the records it makes from
    /// free fades.
    /// </summary>
    public const int FREE_SCRATCH_G = 31, FREE_SCRATCH_B = 32;

    /// <summary>
    /// Sample numbers carried as text in freestyle records and as the first field of each line of
    /// the freestyle sounds file.
    /// </summary>
    public const int SAMPLE_RED = 0, SAMPLE_GREEN = 2, SAMPLE_BLUE = 7;

    // CRC-32 lookup table, built on first use.
    private static uint[] s_crc;

    /// <summary>
    /// SECTION notes carry section names for Chart; guitar notes are encoded as GUITAR + difficulty
    /// × 10 + fret with difficulties 0 to 3, so 2035 is difficulty 3, fret 5.
    /// </summary>
    public const int SECTION = 1000, GUITAR = 2000;
    /// <summary>
    /// Accepts 2000 to 2039: four difficulties of ten fret slots each.
    /// </summary>
    public static bool IsGuitar(int type) { return type >= GUITAR && type < GUITAR + 4 * 10; }
    public static int GuitarDiff(int type) { return (type - GUITAR) / 10; }
    public static int GuitarFret(int type) { return (type - GUITAR) % 10; }
    /// <summary>
    /// Reflected CRC-32 (polynomial 0xEDB88320, initial and final value all ones) over data from
    /// index from to the end; the check value for the ASCII text 123456789 is 0xCBF43926.
    /// </summary>
    private static uint Crc32(byte[] data, int from)
    {
        // The 256-entry table is built on the first call and reused by every writer after that.
        if (s_crc == null) {
            s_crc = new uint[256];
            for (uint i = 0; i < 256; i++) {
                uint v = i;
                for (int k = 0; k < 8; k++)
                    v = (v & 1) != 0 ? 0xEDB88320U ^ (v >> 1) : v >> 1;
                s_crc[i] = v;
            }
        }
        uint c = 0xFFFFFFFFU;
        // One table lookup per byte consumes eight bits of the register at a time.
        for (int i = from; i < data.Length; i++)
            c = s_crc[(c ^ data[i]) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFU;
    }

    /// <summary>
    /// Appends v most significant byte first, so 0x0B000001 becomes 0B 00 00 01; every header and
    /// record field of the charts goes through this.
    /// </summary>
    private static void Be32(List<byte> o, uint v) { o.Add((byte)(v >> 24)); o.Add((byte)(v >> 16)); o.Add((byte)(v >> 8)); o.Add((byte)v); }
    private static uint FloatBits(float f)
    {
        // GetBytes and ToUInt32 use the same machine byte order, so the round trip yields the raw
        // IEEE-754 bits on any platform: 1.0f gives 0x3F800000, which Be32 then writes big-endian.
        return BitConverter.ToUInt32(BitConverter.GetBytes(f), 0); 
    }

    /// <summary>
    /// The crossfade lane markers, with every free fade turned into a centre
    /// marker at its start and the lane it covered restored at its end.
    /// </summary>
    public static List<SongNote> FadeMarkers(IEnumerable<SongNote> all)
    {
        // Sorting first keeps keep in bar order, since Where preserves order; the copies leave the
        // project's own notes untouched.
        List<SongNote> by = all.OrderBy(n => n.Bar).ToList();
        List<SongNote> keep = by.Where(n => n.Type == CF_LEFT || n.Type == CF_CENTRE
        || n.Type == CF_RIGHT ).Select(n => new SongNote { Bar = n.Bar, Type = n.Type }).ToList();
        // Free fades are applied in bar order, each one against the markers already changed by the
        // earlier ones.
        foreach (SongNote f in by.Where(n => n.Type == FREE_FADE))
        {
            double end = f.Bar + f.Length;
            // The lane in force at the fade's end is the last marker at or before it, found before
            // any removal; with none, the lane returns to centre. Example: LEFT at 0 and RIGHT at
            // 4, with a free fade at 3 of length 4, ends at 7, so after is RIGHT.
            SongNote around = keep.Where(n => n.Bar <= end + 1e-6).LastOrDefault();
            int after = around != null ? around.Type : CF_CENTRE;
            // Markers inside [start, end) are dropped, so in the example RIGHT at 4 goes and the
            // result is LEFT 0, CENTRE 3, RIGHT 7.
            keep.RemoveAll(n => n.Bar >= f.Bar - 1e-6 && n.Bar < end - 1e-6);
            keep.Add(new SongNote { Bar = f.Bar, Type = CF_CENTRE });
            // A marker already at the end bar is left to decide the lane there.
            if (!keep.Any(n => Math.Abs(n.Bar - end) < 1e-6)) keep.Add(new SongNote { Bar = end, Type = after });
            // Re-sorting keeps the LastOrDefault lookup for the next fade correct.
            keep = keep.OrderBy(n => n.Bar).ToList();
        }
        return keep;
    }

    /// <summary>
    /// All chart records: the playable notes, the crossfade lanes split around
    /// the orchestra hits, the hits themselves, the scratch zones, and the
    /// records for free scratches and free fades.
    /// </summary>
    public static List<SongNote> Records(SongProject p, double songBars)
    {
        // Sorting by bar here fixes the order of every list derived from all below, including the
        // swipes grouped into zones.
        List<SongNote> all = p.Notes.OrderBy(n => n.Bar).ToList();
        List<SongNote> R = new List<SongNote>();
        // Plain notes pass through with a length of at least 1/32 bar; free fades also pass here,
        // besides the records added for them at the end. A freestyle note without text gets sample
        // 0.
        foreach (SongNote n in all)
            if (n.Type != CF_LEFT   && n.Type != CF_CENTRE
             && n.Type != CF_RIGHT  && n.Type != SPIKE_L && n.Type != SPIKE_R && n.Type != SPIKE_C
             && n.Type != SECTION && n.Type != FREE_SCRATCH_G && n.Type != FREE_SCRATCH_B
             && n.Type < GUITAR)
                R.Add(new SongNote { Bar = n.Bar, Type = n.Type, Length = Math.Max(n.Length, 0.03125),
                    Text = n.Type == FREESTYLE ? (!string.IsNullOrEmpty(n.Text) ? n.Text : "0") : null });
        // Free fades are resolved first so the lanes below already see them.
        List<SongNote> fade = FadeMarkers(all);
        // A centre lane is assumed from bar 0 until the first marker.
        if (fade.Count == 0 || fade[0].Bar > 0) fade.Insert(0, new SongNote { Bar = 0, Type = CF_CENTRE });
        List<double> spikes = all.Where(n => n.Type == SPIKE_L || n.Type == SPIKE_R || n.Type == SPIKE_C)
                                 .Select(n => n.Bar).OrderBy(b => b).ToList();
        for (int i = 0; i < fade.Count; i++)
        {
            // A lane record runs up to the next fade marker and leaves a gap for each orchestra hit.
            double to = i + 1 < fade.Count ? fade[i + 1].Bar : songBars;
            double from = fade[i].Bar;
            foreach (double s in spikes)
            {
                // Hits wholly before this lane or at or after its end are skipped; each hit
                // occupies 1/16 bar. Example: LEFT from 0 to 8 with a hit at 2 gives LEFT at 0 for
                // 2 bars and LEFT at 2.0625 for 5.9375 bars.
                if (s + 0.0625 <= from || s >= to) continue;
                // A hit right at from adds no empty piece; from only moves forward, so overlapping
                // hits share one gap.
                if (s > from + 1e-6) R.Add(new SongNote { Bar = from, Type = fade[i].Type, Length = s - from });
                from = Math.Max(from, s + 0.0625);
            }
            // The tail of the lane after the last hit, dropped when nothing is left of it.
            if (to > from + 1e-6) R.Add(new SongNote { Bar = from, Type = fade[i].Type, Length = to - from });
        }
        // The hits themselves, each 1/16 bar long, filling the gaps cut above.
        foreach (SongNote n in all.Where(n => n.Type == SPIKE_L || n.Type == SPIKE_R || n.Type == SPIKE_C))
            R.Add(new SongNote { Bar = n.Bar, Type = n.Type, Length = 0.0625 });

        // Scratches on one deck less than a bar apart share one scratch zone.
        int[][] lanes = { new[] { UP_G, DOWN_G, ANY_G, ZONE_G }, new[] { UP_B, DOWN_B, ANY_B, ZONE_B } };
        foreach (int[] lane in lanes)
        {
            // Up, down and any swipes of one deck, already in bar order.
            List<SongNote> swipes = all.Where(n => n.Type == lane[0] || n.Type == lane[1] || n.Type == lane[2]).ToList();
            for (int t = 0; t < swipes.Count; )
            {
                // A zone covers the span from the first swipe to the latest end, with each swipe
                // counted as at least 1/32 bar.
                double start = swipes[t].Bar, stop = swipes[t].Bar + Math.Max(swipes[t].Length, 0.03125);
                int x = t + 1;
                // The next swipe joins while it starts less than one bar after the zone's current
                // end. Example: swipes at 0 (0.25 long), 1.1 and 3 give a zone from 0 of 1.13125
                // bars, since 1.1 − 0.25 < 1, then a zone at 3 of 1/32 bar.
                while (x < swipes.Count && swipes[x].Bar - stop < 1)
                {
                    stop = Math.Max(stop, swipes[x].Bar + Math.Max(swipes[x].Length, 0.03125));
                    x++;
                }
                R.Add(new SongNote { Bar = start, Type = lane[3], Length = stop - start });
                // t jumps past every swipe merged into this zone.
                t = x;
            }
        }

        foreach (SongNote n in all.Where(n => (n.Type == FREE_SCRATCH_G || n.Type == FREE_SCRATCH_B)))
        {
            // The freestyle record's text is the deck's sample number, which Chart writes as the
            // record's extra field; both records are at least 1/16 bar long.
            R.Add(new SongNote { Bar = n.Bar, Type = FREESTYLE, Length = Math.Max(n.Length, 1.0 / 16), Text = (n.Type == FREE_SCRATCH_G ? SAMPLE_GREEN : SAMPLE_BLUE).ToString() });
            R.Add(new SongNote { Bar = n.Bar, Type = n.Type == FREE_SCRATCH_G ? ZONE_G : ZONE_B, Length = Math.Max(n.Length, 1.0 / 16) });
        }
        foreach (SongNote f in all.Where(n => n.Type == FREE_FADE))
        {
            // A free fade becomes green free-scratch records every 1/8 bar, the last one cut to
            // what remains, plus one blue record over the whole span. Example: length 0.3 gives
            // pieces at +0, +0.125 and +0.25 of 0.125, 0.125 and 0.05 bars.
            for (double s = 0; s < f.Length - 1e-6; s += 1.0 / 8)
                R.Add(new SongNote { Bar = f.Bar + s, Type = FREE_SCRATCH_G, Length = Math.Min(1.0 / 8, f.Length - s) });
            R.Add(new SongNote { Bar = f.Bar, Type = FREE_SCRATCH_B, Length = f.Length });
        }

        // Records at one bar are ordered by type code.
        return R.OrderBy(n => n.Bar).ThenBy(n => n.Type).ToList();
	}
    /// <summary>
    /// Writes a 16-byte header, then 16-byte records (bar float, type, length float, extra), then
    /// the null-terminated UTF-8 strings that the string records point to.
    /// </summary>
    public static byte[] Chart(SongProject p, double songBars)
    {
        List<SongNote> R = Records(p, songBars);
        List<byte> body = new List<byte>();
        int count = 0;
        // Each call appends one record and counts it for the header.
        Action<double, uint, double, uint> rec = (bar, type, len, extra) =>
        { Be32(body, FloatBits((float)bar)); Be32(body, type); Be32(body, FloatBits((float)len)); Be32(body, extra); count++; };

        // The artist and the named sections become string records.
        List<KeyValuePair<double, string>> meta = new List<KeyValuePair<double, string>>();
        // The artist is keyed at −1 to tell it apart from sections and to place it first.
        if (!string.IsNullOrEmpty(p.Artist)) meta.Add(new KeyValuePair<double, string>(-1, p.Artist));
        foreach (SongNote m in p.Notes.Where(n => n.Type == SECTION && !string.IsNullOrEmpty(n.Text)).OrderBy(n => n.Bar))
            meta.Add(new KeyValuePair<double, string>(m.Bar, m.Text));
        // total must equal the number of rec calls below, because string offsets are computed from
        // it before the records are written; adding or removing a record without changing it
        // shifts every string pointer.
        int total = 3 + R.Count + meta.Count;          // 3 tempo records + notes + metadata
        List<byte> strings = new List<byte>();
        List<Tuple<double, uint, uint>> order = new List<Tuple<double, uint, uint>>();
        foreach (KeyValuePair<double, string> m in meta)
        {
            // Offsets count from the start of the records, past all total × 16 record bytes, into
            // the string block. Example: 10 records and a first string of 6 bytes give offsets 160
            // and 167, the 6 bytes plus the terminator.
            uint off = (uint)(total * 16 + strings.Count);
            strings.AddRange(Encoding.UTF8.GetBytes(m.Value));
            strings.Add(0);
            // The artist's bar is clamped to 0, and its type differs from that of sections.
            order.Add(Tuple.Create(Math.Max(0.0, m.Key), (uint)(m.Key < 0 ? 0x0AFFFFFF : 0x09FFFFFF), off));
        }

        // tempo records come first
        rec(0, 0x0B000002, 0, FloatBits((float)p.Bpm));
        // The extra field is microseconds per beat: 120 BPM gives 500000.
        rec(0, 0x0B000001, 0, (uint)Math.Round(60000000.0 / p.Bpm));
        rec(0, 0xffffffff, 0, 0);

        // String records are merged into the sorted note records by bar, each one written before
        // the notes at the same or a later bar.
        int mi = 0;
        foreach (SongNote n in R)
        {
            while (mi < order.Count && order[mi].Item1 <= n.Bar)
            { rec(order[mi].Item1, order[mi].Item2, 0, order[mi].Item3); mi++; }
            // Taps carry 0, freestyle records carry their sample number parsed from Text, and all
            // others carry 100.
            rec(n.Bar, (uint)n.Type, n.Length, n.Type <= TAP_R ? 0
                : n.Type == FREESTYLE ? uint.Parse(n.Text ?? "0")
                : 100);
        }
        // Strings after the last note still get their records.
        while (mi < order.Count) { rec(order[mi].Item1, order[mi].Item2, 0, order[mi].Item3); mi++; }

        List<byte> file = new List<byte>();
        // The second word is a zero placeholder for the CRC; the fourth is the string block size.
        Be32(file, 2); Be32(file, 0); Be32(file, (uint)count);
        Be32(file, (uint)strings.Count);
        file.AddRange(body);
        file.AddRange(strings);

        // CRC-32 of everything from byte 8, stored big-endian.
        byte[] b = file.ToArray();
        // The CRC covers the count, the string size, the records and the strings; the slot at
        // bytes 4 to 7 lies before offset 8, so filling it afterwards leaves the sum valid.
        uint crc = Crc32(b, 8);
        b[4] = (byte)(crc >> 24); b[5] = (byte)(crc >> 16); b[6] = (byte)(crc >> 8); b[7] = (byte)crc;
        return b;
    }

    /// Visual_Markup.xmk: the placed show cues plus what the auto-show fills in.
    public static byte[] Visual(SongProject p, double songBars)
    {
        // Both steps take songBars: ShowRecords to bound the automatic content, VisualBytes to
        // drop records past the end.
        return VisualBytes(p, ShowRecords(p, songBars), songBars);
    }

    /// <summary>
    /// The show records as (bar, type, length, extra): cameras, placed cues,
    /// and the automatic lights, effects and crowd where none were placed.
    /// </summary>
    public static List<Tuple<double, uint, double, uint>> ShowRecords(SongProject p, double songBars)
    {
        var recs = new List<Tuple<double, uint, double, uint>>();
        Action<double, uint, double, uint> rec = (bar, type, len, extra) =>
        { recs.Add(Tuple.Create(bar, type, len, extra)); };

        // Cues unknown to ShowCatalog are dropped, so every later Find on a placed cue returns an
        // entry.
        List<ShowCue> placed = (p.Show ?? new List<ShowCue>()).Where(c => ShowCatalog.Find(c.Cue) != null).OrderBy(c => c.Bar).ToList();
        // A group gets automatic records only when auto-show is on and no cue of that group was
        // placed, so placed and automatic cameras are never mixed.
        Func<string, bool> auto = g => p.AutoShow && !placed.Any(c => ShowCatalog.Find(c.Cue).Group == g);
        List<SongNote> euph = p.Notes.Where(n => n.Type == EUPHORIA && n.Length > 0).OrderBy(n => n.Bar).ToList();
        // True for bars inside a euphoria, start included and end excluded, with a 1e-6 tolerance.
        Func<double, bool> mood = b => euph.Any(n => b >= n.Bar - 1e-6 && b < n.Bar + n.Length - 1e-6);
        List<KeyValuePair<double, ShowEntry>> cams = placed.Where(c => ShowCatalog.Find(c.Cue).Group == "Camera")
            .Select(c => new KeyValuePair<double, ShowEntry>(c.Bar, ShowCatalog.Find(c.Cue))).ToList();
        if (auto("Camera"))
        {
            string[] near = { "DJ Front Still", "Long Linear Dolly", "Decks Still", "Entourage 01 Still",
                              "DJ Back Linear Dolly", "Mid Still", "DJ Front Linear Orbit", "Decks Needle",
                              "Entourage 02 Still", "Long Still", "Audience Bounce DANCE", "Mid Linear Dolly" };
            string[] far = { "Special 03 - Pulse Zoom", "Special 10 - Helix Orbit", "Special 08 - Audience Orbit", "Special 13 - Vinyl 360 Spin" };
            int n = 0, f = 0;
            // Automatic cameras start at bar 0 and stop half a bar before the song end; the near
            // and far lists each cycle on their own counter.
            for (double b = 0; b < songBars - 0.5; )
            {
                // Inside a euphoria the camera uses the special moves, two bars each.
                bool euphBar = euph.Any(x => Math.Abs(x.Bar - b) < 1e-6);
                bool inMood = mood(b);
                string mv = inMood ? far[f++ % far.Length] : near[n++ % near.Length];
                // A euphoria starting exactly here also forces a special move.
                if (euphBar && !inMood) mv = far[f++ % far.Length];
                cams.Add(new KeyValuePair<double, ShowEntry>(b, ShowCatalog.Find("Camera: " + mv)));
                // Moves run 2 bars inside a euphoria and 4 outside, cut short at the first
                // euphoria start or end after b. Example: with a euphoria from 3 to 5, cameras
                // land on 0, 3 and 5, then 9.
                double landsOn = b + (inMood ? 2 : 4);
                foreach (SongNote e in euph) { if (e.Bar > b + 1e-6 && e.Bar < landsOn) landsOn = e.Bar; if (e.Bar + e.Length > b + 1e-6 && e.Bar + e.Length < landsOn) landsOn = e.Bar + e.Length; }
                b = landsOn; // the next camera starts where a euphoria starts or ends
            }
        }
        // Each camera lasts until the next one or the song end, at least 1/32 bar; a nonzero
        // Variant adds a 1/32-bar record before it. Camera records carry extra 64, all other show
        // records 100.
        for (int i = 0; i < cams.Count; i++)
        {
            var c = cams[i];
            double from = c.Key, to = i + 1 < cams.Count ? cams[i + 1].Key : songBars;
            if (c.Value.Variant != 0) rec(from, c.Value.Variant, 1.0 / 32, 64);
            rec(from, c.Value.Event, Math.Max(to - from, 1.0 / 32), 64);
        }

        foreach (ShowCue c in placed)
        {
            var e = ShowCatalog.Find(c.Cue);
            if (e.Group == "Camera") continue;
            // A cue without its own length uses the catalogue default.
            double len = c.Length > 0 ? c.Length : e.Length;
            // Events whose top byte is 9 are preceded by a 0x08FFFFFF record at the same bar, the
            // same pairing the automatic effects use.
            if ((e.Event >> 24) == 9)
                rec(c.Bar, 0x08FFFFFF, len, 100);
            rec(c.Bar, e.Event, len, 100);
        }

        if (auto("Lights"))
        {
            // Two records on each whole bar from 0 below songBars, so a song of 3.5 bars gets them
            // on bars 0 to 3.
            for (int b = 0; b < songBars; b++)
            {
                rec(b, 67108863, 1, 100);
                rec(b, 50331671, 0.03125, 100);
                // Inside a euphoria, 16 more records per bar at 1/16 steps alternate between two
                // types.
                if (mood(b)) for (int k = 0; k < 16; k++)
                { rec(b + k / 16.0, k % 2 == 0 ? 67108872u : 67108873u, 1.0 / 32, 100); }
            }
        }
        if (auto("Effects"))
            foreach (SongNote e in euph)
            {
                // Effects last as long as the euphoria but at most one bar.
                rec(e.Bar, 0x08FFFFFF, Math.Min(e.Length, 1), 100);
                rec(e.Bar, 0x09000000, Math.Min(e.Length, 1), 100);
            }
        if (auto("Crowd"))
        {
            rec(0, 201326611, 0.03125, 100);
            // The second crowd record comes at bar 8, or at a quarter of the song when it is
            // shorter than 32 bars; each euphoria adds records at its start and end, and one more
            // comes on the last bar.
            rec(Math.Min(8, songBars / 4.0), 201326612, 0.03125, 100);
            foreach (SongNote d in euph) { rec(d.Bar, 201326613, 0.03125, 100); rec(d.Bar + d.Length, 201326612, 0.03125, 100); rec(d.Bar + d.Length, 16777223, 0.03125, 100); }
            rec(Math.Max(0, songBars - 1), 16777224, 0.03125, 100);
        }

        return recs;
    }

    /// The show records written as an xmk file: the tempo records, then every
    /// record inside the song in time order.
    static byte[] VisualBytes(SongProject p, List<Tuple<double, uint, double, uint>> recs, double songBars)
    {
        List<byte> body = new List<byte>();
        Action<double, uint, double, uint> rec = (bar, type, len, extra) =>
        { Be32(body, FloatBits((float)bar)); Be32(body, type); Be32(body, FloatBits((float)len)); Be32(body, extra); };
        // Uses the same header, tempo and CRC layout as Chart, but with no string block and these
        // two tempo records in the other order.
        rec(0, 0x0B000001, 0, (uint)Math.Round(60000000.0 / p.Bpm));
        rec(0, 0x0B000002, 0, FloatBits((float)p.Bpm));
        rec(0, 0xffffffff, 0, 0);
        // Records before bar 0 or more than one bar past the end are dropped; OrderBy is stable,
        // so records at one bar keep the order ShowRecords added them in, which keeps each paired
        // 0x08FFFFFF record ahead of its event.
        var list = recs.Where(r => r.Item1 >= 0 && r.Item1 < songBars + 1).OrderBy(r => r.Item1).ToList();
        foreach (var r in list) rec(r.Item1, r.Item2, r.Item3, r.Item4);
        List<byte> file = new List<byte>();
        // The count includes the three tempo records; the fourth word, the string size, is 0.
        Be32(file, 2); Be32(file, 0); Be32(file, (uint)(list.Count + 3)); Be32(file, 0);
        file.AddRange(body);
        byte[] b = file.ToArray();
        uint crc = Crc32(b, 8);
        b[4] = (byte)(crc >> 24); b[5] = (byte)(crc >> 16); b[6] = (byte)(crc >> 8); b[7] = (byte)crc;
        return b;
    }

    /// One MP3 frame with the global gain of every granule and channel
    /// lowered by steps.
    static byte[] Quieter(byte[] data, int at, int size, int steps)
    {
        // Works on a copy, leaving the stem data untouched.
        byte[] r = new byte[size];
        Array.Copy(data, at, r, 0, size);
        // By the MPEG-1 Layer III frame layout, a set protection bit means no 16-bit CRC follows
        // the 4-byte header, so side information starts at byte 4 or 6.
        bool noCrc = (r[1] & 1) == 1;
        // Channel mode 3 is mono.
        int channels = ((r[3] >> 6) & 3) == 3 ? 1 : 2;
        int side = 4 + (noCrc ? 0 : 2);
        // Bit offset of the first granule block: 9 bits of main_data_begin plus private bits and
        // scfsi (3 + 8 for stereo, 5 + 4 for mono), giving 20 or 18.
        int start = 9 + (channels == 2 ? 11 : 9);
        // There are two granules per channel, and in each 59-bit block global_gain sits 21 bits
        // in, after part2_3_length and big_values. Example: in stereo, block 1 puts the gain at
        // bit 20 + 59 + 21 = 100, byte side + 12.
        for (int b = 0; b < 2 * channels; b++)
        {
            int gain = start + b * 59 + 21;
            int v = 0;
            // The 8-bit gain is read one bit at a time because it can straddle a byte boundary.
            for (int i = 0; i < 8; i++)
            { int bit = gain + i; v = ( v << 1 ) | ((r[side + bit / 8] >> (7 - bit % 8)) & 1); }
            // Floored at 0 so a large step count cannot wrap the field.
            v = Math.Max(0, v - steps);
            // Written back into the same bit positions, setting or clearing each bit.
            for (int i = 0; i < 8; i++)
            {
                int bit = gain + i; int mask = 1 << (7 - bit % 8);
                if (((v >> (7 - i)) & 1) != 0) r[side + bit / 8] |= (byte)mask;
                else r[side + bit / 8] &= (byte)~mask;
            }
        }
        return r;
    }

    /// <summary>
    /// Stream order is green, blue, red; WriteFreestyleSounds numbers them 0, 1 and 2.
    /// </summary>
    public static byte[] Fsb(Mp3Stem green, Mp3Stem blue, Mp3Stem red)
    { return Fsb(green, blue, red, 0); }
    /// Same, with the first two streams made quieter by the given steps.
    public static byte[] Fsb(Mp3Stem green, Mp3Stem blue, Mp3Stem red, int quieterSteps)
    { return Streams(new[] { green, blue, red }, null, 0, quieterSteps); }

    /// One FSB4 container with the streams interleaved frame by frame; a null
    /// stream is written as silent frames built from the model's header.
    public static byte[] Streams(Mp3Stem[] stems, Mp3Stem silentModel, int frames, int quieterSteps)
    {
        List<Mp3Stem> real = stems.Where(x => x != null).ToList();
        // Without a frame count given, the shortest real stream sets the length and longer ones
        // are cut.
        if (frames <= 0) frames = real.Min(x => x.Frames);
        Mp3Stem model = real.Count > 0 ? real[0] : silentModel;
        // Size of an unpadded MPEG-1 Layer III frame, taken from the first real stem or else from
        // silentModel: 128 kbit/s at 44100 Hz gives 417 bytes.
        int frame = 144 * model.Bitrate * 1000 / model.Rate;
        // The silent frame is the model's header with the protection bit set (no CRC) and the
        // padding bit cleared, followed by zero bytes for side info and body.
        byte[] silent = new byte[frame];
        Array.Copy(model.FirstHeader, silent, 4);
        silent[1] |= 0x01;
        silent[2] &= unchecked((byte)~0x02);
        int per = stems.Length;
        long payload = 0;
        // The first pass sums the padded sizes so the header can state the payload before any data
        // is written; the writing loop below must pad the same way.
        for (int f = 0; f < frames; f++)
            for (int s = 0; s < per; s++)
            {
                int sz = stems[s] != null && f < stems[s].Frames ? stems[s].FrameSize[f] : frame;
                // Each frame is padded up to a multiple of 16 bytes, so 417 becomes 432.
                payload += (sz + 15) / 16 * 16;
            }
        MemoryStream mem = new MemoryStream();
        BinaryWriter w = new BinaryWriter(mem);
        // BinaryWriter writes little-endian, unlike the chart files.
        w.Write(Encoding.ASCII.GetBytes("FSB4"));
        w.Write(1); w.Write(80); w.Write((int)payload); w.Write(0x00040000);
        w.Write(0x00000020); w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        w.Write((ushort)80);
        byte[] nm = new byte[30]; Encoding.ASCII.GetBytes("custom.wav").CopyTo(nm, 0); w.Write(nm);
        // An MPEG-1 Layer III frame holds 1152 samples.
        int samples = frames * 1152;
        w.Write(samples); w.Write((int)payload); w.Write(0);
        w.Write(samples - 1); // loop end
        w.Write(0x04000200);
        w.Write(model.Rate);
        w.Write((ushort)0x00ff);
        w.Write((ushort)0x0080); w.Write((ushort)0x0080);
        // A 16-bit field of twice the stream count.
        w.Write((ushort)(2 * per));
        w.Write(1.0f); w.Write(10000.0f); w.Write(0); w.Write(0);
        // Frames are interleaved: frame f of each stream in turn, then frame f + 1; a stream that
        // is null or has ended gets the silent frame.
        for (int f = 0; f < frames; f++)
            for (int s = 0; s < per; s++)
            {
                int sz;
                if (stems[s] != null && f < stems[s].Frames)
                {
                    sz = stems[s].FrameSize[f];
                    // Only the first two streams are made quieter.
                    if (quieterSteps > 0 && s < 2) w.Write(Quieter(stems[s].Data, stems[s].FrameAt[f], sz, quieterSteps));
                    else w.Write(stems[s].Data, stems[s].FrameAt[f], sz);
                }
                else { sz = frame; w.Write(silent); }
                int padded = (sz + 15) / 16 * 16; if (padded > sz) w.Write(new byte[padded - sz]);
            }
        w.Flush();
        return mem.ToArray();
    }

    /// <summary>
    /// The ampersand is replaced first so the entities added after it are not escaped again; null
    /// becomes empty.
    /// </summary>
    private static string Xml(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"); }

    /// Upper-case letters and digits of the name, at most 20, or "MIX".
    public static string Slug(string name)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char ch in (name ?? "").ToUpperInvariant())
            if (ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9') sb.Append(ch);
        // Characters outside A to Z and 0 to 9, including accented letters after upper-casing, are
        // dropped: "Night Drive 2" gives NIGHTDRIVE2.
        string s = sb.Length > 0 ? sb.ToString() : "MIX";
        return s.Length <= 20 ? s : s.Substring(0, 20);
    }

    public static void Export(SongProject p, Mp3Stem green, Mp3Stem blue, Mp3Stem red, string folder)
    {
        // The CS_ prefix plus the slug names the song folder and every string key, so two projects
        // with the same slug write to the same folder.
        string id = "CS_" + Slug(p.Name);
        // The song length follows green alone for one-song projects or when blue is missing, and
        // otherwise the shorter of green and blue.
        double seconds = p.OneSong || blue == null ? green.Seconds : Math.Min(green.Seconds, blue.Seconds);
        // Four beats per bar: 180 s with a 0.5 s offset at 120 BPM gives 179.5 × 120 / 240 = 89.75
        // bars; the result is at least 1.
        double songBars = Math.Max(1, (seconds - p.OffsetSeconds) * p.Bpm / 240.0);
        string djh2 = Path.Combine(folder, "DJH2");
        string songDir = Path.Combine(djh2, id);
        Directory.CreateDirectory(songDir);
        // A one-song project puts green in the third stream behind two silent ones, which is why
        // WriteFreestyleSounds points its samples at song 2.
        if (p.OneSong) File.WriteAllBytes(Path.Combine(songDir, "DJ.fsb"), Fsb(null, null, green, 0));
        else File.WriteAllBytes(Path.Combine(songDir, "DJ.fsb"), Fsb(green, blue, red, 0));
        File.WriteAllBytes(Path.Combine(songDir, "DJ_Expert.xmk"), Chart(p, songBars));
        // The show file is written only when something would fill it.
        if (p.AutoShow || p.Show != null && p.Show.Count > 0)
            File.WriteAllBytes(Path.Combine(songDir, "Visual_Markup.xmk"), Visual(p, songBars));

        // The CSV keys defined here are the ones the XML's Mix elements name.
        string str = "STR_" + id;
        string[] s1 = SplitSong(p.GreenSong);
        string[] s2 = SplitSong(p.BlueSong);
        StringBuilder csv = new StringBuilder();
        csv.Append(str + "_NAME," + p.Name + "\r\n");
        csv.Append(str + "_DJ," + p.Artist + "\r\n");
        csv.Append(str + "_ARTIST1," + s1[0] + "\r\n");
        csv.Append(str + "_TRACK1," + s1[1] + "\r\n");
        if (!p.OneSong)
        {
            csv.Append(str + "_ARTIST2," + s2[0] + "\r\n");
            csv.Append(str + "_TRACK2," + s2[1] + "\r\n");
        }
        // The info files sit in DJH2 itself, and each export rewrites them with this song only.
        File.WriteAllText(Path.Combine(djh2, "Info for TRAC.csv"), csv.ToString(), new UTF8Encoding(false));

        StringBuilder speeds = new StringBuilder();
        // Difficulty d gets DeckSpeed × (0.6 + 0.1d), so a DeckSpeed of 1 gives 0.6 to 1.
        for (int d = 0; d < 5; d++)
            speeds.Append("<DeckSpeedMultiplier Difficulty=\"" + d + "\">" + (p.DeckSpeed * (0.6 + 0.1 * d)).ToString("0.##", CultureInfo.InvariantCulture) + "</DeckSpeedMultiplier>");
        CultureInfo inv = CultureInfo.InvariantCulture;
        int taps = p.Notes.Count(n => n.Type <= TAP_R);
        int scratches = p.Notes.Count(n => n.Type >= UP_G && n.Type <= ANY_B);
        int fades = p.Notes.Count(n => n.Type >= CF_RIGHT && n.Type <= CF_LEFT);
        // The preview starts at a whole bar a third of the way in and lasts 16 bars unless the
        // song ends first: 89.75 bars give 29 to 45.
        double previewStart = Math.Max(0, Math.Floor(songBars / 3));
        double previewEnd = Math.Min(songBars, previewStart + 16);
        // The complexities are note counts divided by 8 or 4 and capped at 100, with scratches
        // counted twice in the overall one.
        string xml = "<Track ingame=\"true\" ondisc=\"true\"><IDTag>" + id + "</IDTag><IsTutorialTrack>0</IsTutorialTrack><HasVocalMarkup>0</HasVocalMarkup><BPM>"
            + p.Bpm.ToString("0.###", inv) + "</BPM><FolderLocation>AUDIO\\Audiotracks\\" + id + "</FolderLocation>" + speeds
            + "<PreviewLoopPointStartInBars>" + previewStart.ToString(inv) + "</PreviewLoopPointStartInBars><PreviewLoopPointEndInBars>" + previewEnd.ToString(inv)
            + "</PreviewLoopPointEndInBars><TrackComplexity>" + Math.Min(100, (taps + scratches * 2 + fades) / 8)
            + "</TrackComplexity><TapComplexity>" + Math.Min(100, taps / 8)
            + "</TapComplexity><CrossfadeComplexity>" + Math.Min(100, fades / 4)
            + "</CrossfadeComplexity><ScratchComplexity>" + Math.Min(100, scratches / 4) + "</ScratchComplexity>"
            + (p.OneSong
                ? "<MixArtist>" + str + "_ARTIST1</MixArtist><MixName>" + str + "_TRACK1</MixName>"
                : "<MixArtist>" + str + "_ARTIST1</MixArtist><MixArtist>" + str + "_ARTIST2</MixArtist><MixName>" + str + "_TRACK1</MixName><MixName>" + str + "_TRACK2</MixName>")
            + "<TrackDuration>" + (int)Math.Round(seconds) + "</TrackDuration><MixHeadline>" + str + "_NAME</MixHeadline><MixHeadlineDJName>" + str
            + "_DJ</MixHeadlineDJName><AnimationGenre>Dance</AnimationGenre><HasPFOMarkup>0</HasPFOMarkup></Track>";
        File.WriteAllText(Path.Combine(djh2, "Info for TrackListing.xml"), xml + "\r\n", new UTF8Encoding(false));
        // hasRed decides whether the default red sample comes from the third stream.
        WriteFreestyleSounds(p, red != null || p.OneSong, djh2, songDir);
    }

    /// Where a freestyle sample is taken from the song when none was set: the
    /// first note that uses it, or 30 seconds in.
    public static double AutoSeconds(SongProject p, int sample)
    {
        // Negative offsets count as 0.
        double start = Math.Max(0, p.OffsetSeconds);
        // Green and blue samples look for free scratches on that deck; any other sample looks for
        // freestyle notes whose text is that sample number, with empty text counting as 0.
        int type = sample == SAMPLE_GREEN ? FREE_SCRATCH_G : sample == SAMPLE_BLUE ? FREE_SCRATCH_B : FREESTYLE;
        SongNote first = p.Notes.Where(n => n.Type == type && (type != FREESTYLE || (string.IsNullOrEmpty(n.Text) ? 0 : int.Parse(n.Text)) == sample))
                                .OrderBy(n => n.Bar).FirstOrDefault();
        if (first == null) return start + 30;
        // Bars convert to seconds at four beats per bar: bar 16 at 120 BPM is 32 s after the
        // start.
        return start + first.Bar * 240.0 / p.Bpm;
    }

    private static void WriteFreestyleSounds(SongProject p, bool hasRed, string djh2, string songDir)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder sb = new StringBuilder();
        foreach (int sample in FreestyleSound.SAMPLES)
        {
            // A sound set up for the sample overrides the defaults; its length defaults to 0.75.
            FreestyleSound fs = p.FreestyleSounds == null ? null : p.FreestyleSounds.FirstOrDefault(f => f.Sample == sample);
            double len = fs != null && fs.Length > 0 ? fs.Length : 0.75;
            // An existing file is copied into the song folder, named by sample number and keeping
            // its lower-cased extension; its line gives the sample, file, quoted name and length.
            if (fs != null && !string.IsNullOrEmpty(fs.File) && File.Exists(fs.File))
            {
                string name = "freestyle sound " + sample + Path.GetExtension(fs.File).ToLowerInvariant();
                File.Copy(fs.File, Path.Combine(songDir, name), true);
                sb.Append(sample + " file \"" + name + "\" " + len.ToString("0.###", inv) + "\r\n");
            }
            else
            {
                // Otherwise the sample is cut from a stream: 0 for green, 1 for blue, 2 for red
                // when present and 0 when not; one-song projects use 2, where their only stem
                // sits. A sound whose file is missing keeps its own Seconds.
                int song = sample == SAMPLE_GREEN ? 0 : sample == SAMPLE_BLUE ? 1 : hasRed ? 2 : 0;
                if (p.OneSong) song = 2;
                double secs = fs != null ? fs.Seconds : AutoSeconds(p, sample);
                sb.Append(sample + " song " + song + " " + secs.ToString("0.###", inv) + " " + len.ToString("0.###", inv) + "\r\n");
            }
        }
        File.WriteAllText(Path.Combine(djh2, "Info for freestyle sounds.txt"), sb.ToString(), new UTF8Encoding(false));
    }

    public static List<SongNote> GuitarNotes(SongProject p, int diff)
    {
        // Fret 5 records are carried along but do not count as the difficulty having notes.
        var chart = p.Notes.Where(n => IsGuitar(n.Type) && GuitarDiff(n.Type) == diff).ToList();
        // A difficulty with its own notes is used as it is; otherwise it is reduced from the one above.
        if (chart.Any(n => GuitarFret(n.Type) < 5) || diff == 3) return chart;
        // Recursion runs up to expert (3), which is used as it is; each lower level is reduced
        // from the already reduced level above, and the fret 5 records of that level replace this
        // level's own.
        List<SongNote> above = GuitarNotes(p, diff + 1), five = new List<SongNote>();
        foreach (SongNote n in above.Where(n => GuitarFret(n.Type) == 5))
            five.Add(new SongNote { Bar = n.Bar, Type = GUITAR + diff * 10 + 5, Length = n.Length });
        // Easy clamps frets to 0–2 and keeps one note per chord at most every 1/4 bar; medium
        // clamps to 0–3 and keeps two notes at most every 1/8 bar; hard keeps everything.
        int maxFret = diff == 0 ? 2 : diff == 1 ? 3 : 4;
        int want = diff == 0 ? 1 : diff == 1 ? 2 : 5;
        double within = diff == 0 ? 0.25 : diff == 1 ? 0.125 : 0;
        double last = -10;
        // Notes are grouped into chords by their bar rounded to 4 decimals.
        foreach (var g in above.Where(n => GuitarFret(n.Type) < 5).GroupBy(n => Math.Round(n.Bar, 4)).OrderBy(g => g.Key))
        {
            // A chord closer than within to the last kept one is skipped: on easy, chords at 0,
            // 0.125 and 0.25 keep 0 and 0.25.
            if (g.Key - last < within - 1e-6) continue;
            last = g.Key;
            // Clamping can merge frets, so Distinct runs before Take: on easy a chord of 1 and 3
            // becomes 1 and 2, then keeps 1.
            var frets = g.Select(n => Math.Min(maxFret, GuitarFret(n.Type))).Distinct().OrderBy(f => f).Take(want).ToList();
            // The chord's longest sustain applies to each note kept.
            double len = g.Max(n => n.Length);
            // Hammer-on marks survive only from hard up, taken from any note of the chord.
            bool hopo = diff >= 2 && g.Any(n => n.Text == "hopo");
            foreach (int f in frets)
                five.Add(new SongNote { Bar = g.Key, Type = GUITAR + diff * 10 + f, Length = len, Text = hopo ? "hopo" : null });
        }
        return five;
    }

    /// The deck chart in the first game's format, built from the same records.
    public static byte[] Djh1DjChart(SongProject p, double songBars)
    {
        List<double[]> R = new List<double[]>();
        // Free scratches, whose own records are removed below.
        var sc = p.Notes.Where(n => n.Type == FREE_SCRATCH_G || n.Type == FREE_SCRATCH_B).ToList();
        foreach (SongNote n in Records(p, songBars))
        {
            int type = n.Type;
            // Freestyle records with the green or blue sample number are dropped.
            if (type == FREESTYLE && (n.Text == SAMPLE_GREEN.ToString() || n.Text == SAMPLE_BLUE.ToString())) continue;
            // A zone starting at the bar of a free scratch on the same deck is dropped; the
            // condition compares two booleans, the scratch's deck and the zone's deck.
            if ((type == ZONE_G || type == ZONE_B) && sc.Any(s => Math.Abs(s.Bar - n.Bar) < 1e-6 && s.Type == FREE_SCRATCH_G == (type == ZONE_G))) continue;
            if (type == FREE_FADE || type == FREE_SCRATCH_G || type == FREE_SCRATCH_B) continue;
            // Hits become plain crossfade lane records, and any other code above FREESTYLE is
            // dropped, so only codes up to 16 and the renumbered zones pass.
            if (type >= ZONE_G && type <= FX_ALL) type += 28;                // 20/21/22 are 48/49/50 in this format
            else if (type == SPIKE_L || type == SPIKE_R || type == SPIKE_C)
                type = type == SPIKE_L ? CF_LEFT : (type == SPIKE_R ? CF_RIGHT : CF_CENTRE);
            else if (type > FREESTYLE) continue;
            R.Add(new double[] { n.Bar, type, n.Length });
        }
        // Two fixed 1/16-bar records at bar 4 are added to every chart.
        R.Add(new double[] { 4, 44, 0.0625 }); R.Add(new double[] { 4, 45, 0.0625 });
        return Fsgmub(R);
    }

    /// The guitar chart in the first game's format, all four difficulties.
    public static byte[] Djh1GuitarChart(SongProject p)
    {
        List<double[]> R = new List<double[]>();
        for (int diff = 0; diff < 4; diff++)
        {
            foreach (SongNote n in GuitarNotes(p, diff))
            {
                // Types are 20 + diff × 5 + fret, so hard fret 3 is 33; fret 5 records become 53 +
                // diff, at least a quarter bar long, and a hammer-on adds one 40 + diff record per
                // position.
                int fret = GuitarFret(n.Type);
                if (fret == 5)
                {
                    R.Add(new double[] { n.Bar, 53 + diff, Math.Max(n.Length, 0.25) });
                    continue;
                }
                R.Add(new double[] { n.Bar, 20 + diff * 5 + fret, Math.Max(n.Length, 0.03125) });
                if (n.Text == "hopo" && !R.Any(r => r[1] == 40 + diff && Math.Abs(r[0] - n.Bar) < 1e-6))
                    R.Add(new double[] { n.Bar, 40 + diff, 0.03125 });
            }
        }
        return Fsgmub(R);
    }

    public static void ExportDjh1(SongProject p, Mp3Stem green, Mp3Stem blue, Mp3Stem red, Mp3Stem guitar, string folder)
    {
        string id = "CS_" + Slug(p.Name);
        double seconds = p.OneSong || blue == null ? green.Seconds : Math.Min(green.Seconds, blue.Seconds);
        double songBars = Math.Max(1, (seconds - p.OffsetSeconds) * p.Bpm / 240.0);
        // Guitar output is made only when a fret 0–4 note exists; fret 5 records alone do not
        // count.
        bool hasGuitar = p.Notes.Any(n => IsGuitar(n.Type) && GuitarFret(n.Type) < 5);
        string djh1 = Path.Combine(folder, "DJH1");
        string songDir = Path.Combine(djh1, id);
        // The deck audio and chart are the same in both layouts; only the folders and file names
        // differ.
        byte[] fsb = p.OneSong ? Fsb(null, null, green, 0) : Fsb(green, blue, red, 0);
        byte[] chart = Djh1DjChart(p, songBars);
        if (hasGuitar)
        {
            string medium = Path.Combine(songDir, "TwoPlayer", "Medium");
            string guitarDir = Path.Combine(songDir, "TwoPlayer", "Guitar");
            Directory.CreateDirectory(medium);
            Directory.CreateDirectory(guitarDir);
            File.WriteAllBytes(Path.Combine(medium, "AudioTrack_Main_P2.fsb"), fsb);
            File.WriteAllBytes(Path.Combine(medium, "Markup_Main_P2_4.fsgmub"), chart);
            // The guitar file holds the guitar stem and a silent stream built from green's header,
            // cut to the deck audio's frame count.
            int frames = p.OneSong || blue == null ? green.Frames : Math.Min(green.Frames, blue.Frames);
            File.WriteAllBytes(Path.Combine(guitarDir, "AudioTrack_Main_P1.fsb"), Streams(new Mp3Stem[] { guitar, null }, green, frames, 0));
            File.WriteAllBytes(Path.Combine(guitarDir, "Markup_Main_P1.fsgmub"), Djh1GuitarChart(p));
        }
        else
        {
            string single = Path.Combine(songDir, "SinglePlayer", "Medium");
            Directory.CreateDirectory(single);
            File.WriteAllBytes(Path.Combine(single, "AudioTrack_Main.fsb"), fsb);
            File.WriteAllBytes(Path.Combine(single, "Markup_Main_P1_4.fsgmub"), chart);
        }

        string str = "STR_" + id;
        string[] s1 = SplitSong(p.GreenSong);
        string[] s2 = SplitSong(p.BlueSong);
        StringBuilder csv = new StringBuilder();
        csv.Append(str + "_DJ," + p.Artist + "\r\n");
        csv.Append(str + "_ARTIST1," + s1[0] + "\r\n");
        csv.Append(str + "_TRACK1," + s1[1] + "\r\n");
        if (!p.OneSong)
        {
            csv.Append(str + "_ARTIST2," + s2[0] + "\r\n");
            csv.Append(str + "_TRACK2," + s2[1] + "\r\n");
        }
        File.WriteAllText(Path.Combine(djh1, "Info for TRAC.csv"), csv.ToString(), new UTF8Encoding(false));

        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder speeds = new StringBuilder();
        for (int d = 0; d < 5; d++)
            speeds.Append("\r\n\t<DeckSpeedMultiplier Difficulty=\"" + d + "\">" + (p.DeckSpeed * (0.6 + 0.1 * d)).ToString("0.##", inv) + "</DeckSpeedMultiplier>");
        int taps = p.Notes.Count(n => n.Type <= TAP_R);
        int scratches = p.Notes.Count(n => n.Type >= UP_G && n.Type <= ANY_B);
        double previewStart = Math.Max(0, Math.Floor(songBars / 3));
        // The preview lasts 8 bars here.
        double previewEnd = Math.Min(songBars, previewStart + 8);
        // Complexity runs from 1 to 5 as (taps + 2 × scratches) / 150 + 1, so 400 taps and 100
        // scratches give 5.
        string xml = "<Track>\r\n\t<IDTag>" + id + "</IDTag>\r\n\t<CodeID>0</CodeID>\r\n\t<IsTutorialTrack>0</IsTutorialTrack>\r\n\t<IsATwoPlayerTrack>0</IsATwoPlayerTrack>\r\n\t<IsATwoPlayerChunkTrack>0</IsATwoPlayerChunkTrack>\r\n\t<IsAGuitarTrack>"
            + (hasGuitar ? 1 : 0) + "</IsAGuitarTrack>\r\n\t<IsACoOpTrack>0</IsACoOpTrack>\r\n\t<IsSixStream>0</IsSixStream>\r\n\t<BPM>"
            + p.Bpm.ToString("0.###", inv) + "</BPM>\r\n\t<FolderLocation>AUDIO\\Audiotracks\\" + id + "</FolderLocation>" + speeds
            + "\r\n\t<PreviewLoopPointStartInBars>" + previewStart.ToString(inv) + "</PreviewLoopPointStartInBars>\r\n\t<PreviewLoopPointEndInBars>" + previewEnd.ToString(inv)
            + "</PreviewLoopPointEndInBars>\r\n\t<DebugOnly>0</DebugOnly>\r\n\t<Complexity>" + Math.Max(1, Math.Min(5, (taps + scratches * 2) / 150 + 1))
            + "</Complexity>\r\n\t<UseCrossFaderHelper>0</UseCrossFaderHelper>\r\n\t<IsNewMarkUp>1</IsNewMarkUp>\r\n\t<MixHeadlineDJName>" + str
            + "_DJ</MixHeadlineDJName>\r\n\t<HasBakedLeadIn>0</HasBakedLeadIn>"
            + (p.OneSong
                ? "\r\n\t<MixArtist>" + str + "_ARTIST1</MixArtist>\r\n\t<MixName>" + str + "_TRACK1</MixName>"
                : "\r\n\t<MixArtist>" + str + "_ARTIST1</MixArtist>\r\n\t<MixArtist>" + str + "_ARTIST2</MixArtist>\r\n\t<MixName>" + str + "_TRACK1</MixName>\r\n\t<MixName>" + str + "_TRACK2</MixName>")
            + "\r\n\t<Decade>4</Decade>\r\n\t<Genre>1</Genre>\r\n\t<TrackDuration>" + (int)Math.Round(seconds) + "</TrackDuration>\r\n</Track>";
        File.WriteAllText(Path.Combine(djh1, "Info for TrackListing.xml"), "<TrackList>\r\n" + xml + "\r\n</TrackList>\r\n", new UTF8Encoding(false));
    }

    /// Reads the guitar parts of a .chart file as guitar notes; secondsToBar
    /// maps song time to bars.
    public static List<SongNote> ImportChart(string path, Func<double, double> secondsToBar, out string report)
    {
        // Read in one pass: [Song] gives the resolution and offset, SyncTrack B lines give the
        // tempos, and each other section keeps its lines as the tick followed by the value's
        // words.
        string[] lines = File.ReadAllLines(path);
        string section = null;
        double resolution = 192;
        double offset = 0;
        List<KeyValuePair<long, double>> tempos = new List<KeyValuePair<long, double>>();
        Dictionary<string, List<string[]>> sections = new Dictionary<string, List<string[]>>();
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
            // Braces and lines outside any section are skipped.
            if (line == "{" || line == "}" || section == null) continue;
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line.Substring(0, eq).Trim();
            string value = line.Substring(eq + 1).Trim();
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (section == "Song")
            {
                double v;
                if (key == "Resolution" && double.TryParse(value, NumberStyles.Float, inv, out v)) resolution = v;
                if (key == "Offset" && double.TryParse(value.Trim('"'), NumberStyles.Float, inv, out v)) offset = v;
                continue;
            }
            string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            long tick;
            if (!long.TryParse(key, out tick) || parts.Length < 2) continue;
            if (section == "SyncTrack" && parts[0] == "B")
                tempos.Add(new KeyValuePair<long, double>(tick, double.Parse(parts[1], inv) / 1000));
            else
            {
                List<string[]> list;
                if (!sections.TryGetValue(section, out list)) sections[section] = list = new List<string[]>();
                list.Add(new[] { key }.Concat(parts).ToArray());
            }
        }
        // Without a tempo at tick 0, 120 BPM is assumed from the start.
        if (tempos.Count == 0 || tempos[0].Key > 0) tempos.Insert(0, new KeyValuePair<long, double>(0, 120));
        tempos.Sort((a, b) => a.Key.CompareTo(b.Key));
        // Ticks become seconds by summing each tempo segment up to t, as ticks / resolution beats
        // × 60 / BPM. Example: at resolution 192 and 120 BPM, tick 384 is 2 beats, so 1 s plus the
        // offset.
        Func<long, double> toSeconds = t =>
        {
            double s = offset;
            for (int i = 0; i < tempos.Count; i++)
            {
                long from = tempos[i].Key;
                long to = i + 1 < tempos.Count ? Math.Min(t, tempos[i + 1].Key) : t;
                // A segment starting at or past t ends the sum.
                if (to <= from) break;
                s += (to - from) / resolution * 60 / tempos[i].Value;
            }
            return s;
        };

        List<SongNote> notes = new List<SongNote>();
        List<string> found = new List<string>();
        string[] names = { "EasySingle", "MediumSingle", "HardSingle", "ExpertSingle" };
        for (int diff = 0; diff < 4; diff++)
        {
            List<string[]> events;
            if (!sections.TryGetValue(names[diff], out events)) continue;
            // Ticks that carry an N 5 event; notes at those ticks are marked as hammer-ons.
            HashSet<long> forced = new HashSet<long>(events.Where(x => x[1] == "N" && x[2] == "5").Select(x => long.Parse(x[0])));
            int count = 0;
            foreach (string[] ev in events)
            {
                long tick = long.Parse(ev[0]);
                // The sustain is the optional fourth field, in ticks.
                long sustain = ev.Length > 3 ? long.Parse(ev[3]) : 0;
                double bar = secondsToBar(toSeconds(tick));
                double endBar = secondsToBar(toSeconds(tick + sustain));
                if (ev[1] == "N")
                {
                    int fret = int.Parse(ev[2]);
                    // Fret 7 is read as fret 0; other frets above 4 are skipped.
                    if (fret == 7) fret = 0;
                    if (fret <= 4)
                    {
                        // Sustains longer than a quarter beat keep their length in bars; shorter
                        // ones become 1/32 bar.
                        notes.Add(new SongNote { Bar = bar, Type = GUITAR + diff * 10 + fret, Length = sustain > resolution / 4 ? endBar - bar : 0.03125,
                            Text = forced.Contains(tick) ? "hopo" : null });
                        count++;
                    }
                }
                else if (ev[1] == "S" && ev[2] == "2")
                    notes.Add(new SongNote { Bar = bar, Type = GUITAR + diff * 10 + 5, Length = Math.Max(0.25, endBar - bar) });
            }
            // S 2 events become fret 5 records of at least a quarter bar and are not counted, so
            // the report counts only fret 0–4 notes, as in "Easy 120, Expert 480 notes".
            found.Add(names[diff].Replace("Single", "") + " " + count);
        }
        report = found.Count == 0 ? "no guitar parts (EasySingle ... ExpertSingle) in it" : string.Join(", ", found) + " notes";
        return notes;
    }

    /// "Artist - Title" split in two; without a separator both are the whole text.
    private static string[] SplitSong(string s)
    {
        // Only the first " - " splits the text; text that starts with it or lacks it is used for
        // both parts, and empty text becomes Unknown.
        s = (s ?? "").Trim();
        int at = s.IndexOf(" - ");
        if (at <= 0) return new[] { s.Length > 0 ? s : "Unknown", s.Length > 0 ? s : "Unknown" };
        return new[] { s.Substring(0, at).Trim(), s.Substring(at + 3).Trim() };
    }

    /// A .fsgmub file: the records sorted by bar and type, after a header with
    /// their count and the CRC.
    static byte[] Fsgmub(List<double[]> recs)
    {
        List<byte> body = new List<byte>();
        // Records are sorted by bar, then type, and the extra field is 0 for each of them.
        foreach (double[] r in recs.OrderBy(r => r[0]).ThenBy(r => r[1]))
        {
            Be32(body, FloatBits((float)r[0])); Be32(body, (uint)r[1]); Be32(body, FloatBits((float)r[2])); Be32(body, 0);
        }
        List<byte> file = new List<byte>();
        // The header holds 2, the CRC slot, the record count and 0.
        Be32(file, 2); Be32(file, 0); Be32(file, (uint)recs.Count);
        Be32(file, 0);
        file.AddRange(body);
        // The CRC starts at byte 8, as in Chart.
        byte[] b = file.ToArray(); uint crc = Crc32(b, 8);
        b[4] = (byte)(crc >> 24); b[5] = (byte)(crc >> 16); b[6] = (byte)(crc >> 8); b[7] = (byte)crc;
        return b;
    }
}
