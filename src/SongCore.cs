// Song data: reading the MP3s a track uses, and the song project with its notes and show cues.

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

// --- A frame-by-frame reading of MP3: keeps where every frame starts, its size,
//     and the global gain of each one. ---

class Mp3Stem
{
    /// <summary>
    /// Indexed by the header's 4-bit bitrate field in kbps; the 0 entries at both ends stop the
    /// scan, as does the unused fourth entry of RATES.
    /// </summary>
    static readonly int[] BITRATES = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
    static readonly int[] RATES = { 44100, 48000, 32000, 0 };

    public string FilePath;
    public int Bitrate, Rate, Channels;
    public byte[] Data;
    /// <summary>
    /// FrameAt, FrameSize and Gain run in parallel: the n-th entry of each describes the same audio
    /// frame, and a Xing or Info frame appears in none.
    /// </summary>
    public List<int> FrameAt = new List<int>();     // where each frame starts in Data
    public List<int> FrameSize = new List<int>();
    public List<byte> Gain = new List<byte>();      // the global gain of each frame's first granule
    public byte[] FirstHeader = new byte[4];        // the header of the first audio frame
    public int Frames { get { return FrameAt.Count; } }
    /// <summary>
    /// An MPEG-1 Layer III frame carries 1152 samples, so 1000 frames at 44100 Hz last about 26.1
    /// seconds.
    /// </summary>
    public double Seconds { get { return Frames * 1152.0 / Rate; } }

    /// <summary>Reads one MPEG-1 Layer 3 MP3 file. Null if it isn't usable (and why).</summary>
    public static Mp3Stem Load(string path, out string error)
    {
        error = null;
        Mp3Stem s = new Mp3Stem { FilePath = path, Data = File.ReadAllBytes(path) };
        byte[] b = s.Data;
        int i = 0;
        // The ID3v2 size is synchsafe, 7 bits per byte, plus the 10-byte tag header; size bytes 00
        // 00 02 01 give 2 × 128 + 1 = 257, so scanning starts at 267.
        if (b.Length > 10 && b[0] == 'I' && b[1] == 'D' && b[2] == '3')    // skip an ID3 tag at the front
            i = 10 + (((b[6] & 0x7F) << 21) | ((b[7] & 0x7F) << 14) | ((b[8] & 0x7F) << 7) | (b[9] & 0x7F));
        bool first = true;
        while (i + 4 <= b.Length)
        {
            if (b[i] == 'T' && b[i + 1] == 'A' && b[i + 2] == 'G') break;    // ID3v1 tag at the end
            // Before the first frame, bytes without the 11 sync bits are stepped over one at a
            // time; after it, any break in the chain of frames ends the scan.
            if (b[i] != 0xFF || (b[i + 1] & 0xE0) != 0xE0) { if (!first) break; i++; continue; }
            int version = (b[i + 1] >> 3) & 3, layer = (b[i + 1] >> 1) & 3;
            // Version bits 3 mean MPEG-1 and layer bits 1 mean Layer III; anything else rejects
            // the whole file.
            if (version != 3 || layer != 1)
            {
                error = Path.GetFileName(path) + " isn't an MPEG-1 layer 3 MP3 (export it as a normal 44.1 kHz MP3).";
                return null;
            }
            int br = BITRATES[(b[i + 2] >> 4) & 15], rate = RATES[(b[i + 2] >> 2) & 3];
            int pad = (b[i + 2] >> 1) & 1;
            if (br == 0 || rate == 0) break;
            // At 192 kbps and 44100 Hz this is 27648000 / 44100 = 626 bytes, or 627 with the
            // padding bit.
            int size = 144 * br * 1000 / rate + pad;
            // A final frame cut short by the end of the file is dropped, not counted.
            if (i + size > b.Length) break;
            // A set protection bit means no 2-byte CRC follows the header, so the side info starts
            // right after the four header bytes.
            bool noCrc = (b[i + 1] & 1) == 1;
            int chan = ((b[i + 3] >> 6) & 3) == 3 ? 1 : 2;
            int side = i + 4 + (noCrc ? 0 : 2);
            // A Xing or Info tag sits right after the side info (17 bytes mono, 32 stereo) and is
            // looked for only in the first frame; that frame is skipped as audio, so the format
            // comes from the next one.
            int xingAt = side + (chan == 2 ? 32 : 17);
            bool isXing = first && xingAt + 4 <= b.Length
                && ((b[xingAt] == 'X' && b[xingAt + 1] == 'i' && b[xingAt + 2] == 'n' && b[xingAt + 3] == 'g')
                    || (b[xingAt] == 'I' && b[xingAt + 1] == 'n' && b[xingAt + 2] == 'f' && b[xingAt + 3] == 'o'));
            if (!isXing)
            {
                // The first audio frame fixes bitrate, rate, channels and FirstHeader; later
                // frames must match its bitrate and rate, while the channel mode isn't compared.
                if (s.Frames == 0) { s.Bitrate = br; s.Rate = rate; s.Channels = chan; Array.Copy(b, i, s.FirstHeader, 0, 4); }
                else if (br != s.Bitrate || rate != s.Rate)
                {
                    error = Path.GetFileName(path) + " has a changing bitrate (VBR). Export it with a constant bitrate (CBR), for example 192 kbps.";
                    return null;
                }
                s.FrameAt.Add(i);
                s.FrameSize.Add(size);
                // The global gain: 8 bits that start 39 bits into the side info of a mono frame,
                // 41 bits into that of a stereo frame.
                int gainAt = chan == 2 ? 41 : 39, gain = 0;
                // The offset is 9 bits of main_data_begin, 5 private bits and 4 scfsi bits in
                // mono, or 3 and 8 in stereo, then 12 bits of part2_3_length and 9 of big_values;
                // the 8 gain bits are gathered most significant first.
                for (int k = 0; k < 8; k++) { int bit = gainAt + k; gain = (gain << 1) | ((b[side + bit / 8] >> (7 - bit % 8)) & 1); }
                s.Gain.Add((byte)gain);
            }
            // Cleared after any frame, the tag frame included, so later sync breaks end the loop.
            first = false;
            i += size;
        }
        if (s.Frames == 0) { error = Path.GetFileName(path) + ": no MP3 audio found in it."; return null; }
        return s;
    }
}

// --- The song project: what's on the decks, when, and how the deck runs. ---

class SongNote
{
    public double Bar { get; set; }
    public int Type { get; set; }
    public double Length { get; set; } // in bars
    public string Text { get; set; }
}

// The freestyle sounds and scratches, with their sample numbers.
class FreestyleSound
{
    /// <summary>
    /// SAMPLES and NAMES pair by index, so "Green freestyle scratch" at index 3 uses sample 2.
    /// </summary>
    public static readonly int[] SAMPLES = { 0, 1, 3, 2, 7 };
    public static readonly string[] NAMES = { "Red freestyle sound 1", "Red freestyle sound 2", "Red freestyle sound 3", "Green freestyle scratch", "Blue freestyle scratch" };
    public int Sample { get; set; }
    public string File { get; set; }
    public double Seconds { get; set; }  // in seconds of the song
    public double Length { get; set; }
    /// <summary>
    /// A new sound lasts 0.75 unless set otherwise.
    /// </summary>
    public FreestyleSound() { Length = 0.75; }
}

class SongProject
{
    public string Name { get; set; }
    public string Artist { get; set; }
    public string GreenSong { get; set; }      // green deck MP3
    public string BlueSong { get; set; }       // blue deck MP3
    public bool OneSong { get; set; }
    public List<FreestyleSound> FreestyleSounds { get; set; }
    public string GreenMp3 { get; set; }
    public string BlueMp3 { get; set; }
    public string RedMp3 { get; set; }
    public double Bpm { get; set; }
    public double OffsetSeconds { get; set; }
    public double DeckSpeed { get; set; }      // spins per second
    public List<SongNote> Notes { get; set; }
    public List<ShowCue> Show { get; set; }
    public bool AutoShow { get; set; }
    public bool Djh1 { get; set; }
    public bool HasGuitar { get; set; }
    public string GuitarMp3 { get; set; }

    /// <summary>
    /// Fills the defaults a new mix starts with; FreestyleSounds and the MP3 path properties are
    /// left null here.
    /// </summary>
    public SongProject()
    {
        Name = "My mix";
        Artist = "Me";
        GreenSong = "";
        BlueSong = "";
        Bpm = 120;
        DeckSpeed = 2;
        Notes = new List<SongNote>();
        Show = new List<ShowCue>();
        AutoShow = true;
    }
}

// --- The light/camera/effects/crowd cue list. ---

class ShowCue
{
    public double Bar { get; set; }   // start point in bars
    /// <summary>
    /// ShowCatalog.Find turns this key into its entry, or null when it isn't in the catalog.
    /// </summary>
    public string Cue { get; set; }   // a key into ShowCatalog.All
    public double Length { get; set; } // bars
    public ShowCue() { }
}

// Every show cue: its group, what it's called, the event value, and its variant.
class ShowEntry
{
    public string Group;
    public string Name;
    public uint Event;
    public uint Variant;
    public double Length;     // bars
    /// <summary>
    /// Doubles as the lookup key and the list text, as in "Lights: Light scene 3".
    /// </summary>
    public string Key { get { return Group + ": " + Name; } }
    public override string ToString() { return Key; }
}

static class ShowCatalog
{
    /// <summary>
    /// Both are filled together by Build on first use and never rebuilt.
    /// </summary>
    static List<ShowEntry> s_all;
    static Dictionary<string, ShowEntry> s_byKey;

    /// <summary>
    /// Group returns a position in this array.
    /// </summary>
    public static readonly string[] GROUPS = { "Camera", "Lights", "Effects", "Crowd" };

    // The camera shots, in display order, with their event value and variant.
    static readonly object[] CAMERAS = {
        "DJ Front Still", 37, 10,
        "DJ Front Dolly", 37, 4,
        "DJ Front Linear Orbit", 37, 6,
        "DJ Front Non-Linear Zoom In", 37, 0,
        "DJ Front Audience Positions", 37, 9,
        "DJ Back Still", 38, 10,
        "DJ Back Linear Dolly", 38, 4,
        "DJ Back Linear VERT", 38, 3,
        "DJ Back Non-Linear Zoom In", 38, 0,
        "Decks Still", 30, 10,
        "Decks Linear Dolly", 30, 4,
        "Decks Linear Vert", 30, 3,
        "Decks Non-Linear Zoom Out", 30, 1,
        "Decks Mixer", 33, 10,
        "Decks Needle", 31, 10,
        "Decks Record", 32, 10,
        "Mid Still", 28, 10,
        "Mid Linear Dolly", 28, 4,
        "Mid Linear Vert", 28, 3,
        "Long Still", 27, 10,
        "Long Linear Dolly", 27, 4,
        "Long Linear Vert", 27, 3,
        "Long Linear Zoom In", 27, 5,
        "Long Non-Linear Zoom In", 27, 0,
        "Entourage 01 Still", 35, 10,
        "Entourage 01 Linear Orbit", 35, 6,
        "Entourage 01 Linear Vert", 35, 3,
        "Entourage 01 Non Linear Zoom In", 35, 0,
        "Entourage 01 Audience Positions", 35, 9,
        "Entourage 02 Still", 36, 10,
        "Entourage 02 Linear Orbit", 36, 6,
        "Entourage 02 Linear Vert", 36, 3,
        "Entourage 02 Non Linear Zoom In", 36, 0,
        "Entourage 02 Audience Positions", 36, 9,
        "Audience Bounce BOP", 14, 9,
        "Audience Bounce DANCE", 15, 9,
        "Audience Bounce MOSH", 16, 9,
        "Audience Pan DJ-Ent 01", 17, 9,
        "Audience Pan DJ-Ent 02", 18, 9,
        "Audience Pan Ent-Ent", 19, 9,
        "Environment Interest Still", 26, 10,
        "Environment Interest Linear Dolly", 26, 4,
        "Environment Interest Non-Linear Zoom Out", 26, 1,
        "Video Screens Still", 29, 10,
        "Video Screens Linear Dolly", 29, 4,
        "Video Screens Non-Linear Zoom Out", 29, 1,
        "Special 01 - Fly In Orbit - Left Around Right", 84, 10,
        "Special 02 - Fly In Orbit - Right Around Left", 85, 10,
        "Special 03 - Pulse Zoom", 86, 10,
        "Special 04 - Banking Zoom", 87, 10,
        "Special 05 - 180 Flip", 88, 10,
        "Special 06 - Focus Change", 89, 10,
        "Special 07 - Falling Leaf", 90, 10,
        "Special 08 - Audience Orbit", 91, 10,
        "Special 09 - Sinewave", 92, 10,
        "Special 10 - Helix Orbit", 93, 10,
        "Special 11 - Record Zoom Out", 94, 10,
        "Special 12 - Record Spin Zoom Out", 95, 10,
        "Special 13 - Vinyl 360 Spin", 96, 10,
        "Special 14 - Fisheye", 97, 10,
        "Special 15 - Vertigo", 98, 10,
        "Special 16 - DJ Eye View", 99, 10,
        "Special 17 - In Around DJ Out Zoom", 100, 10,
        "Special 18 - In Around DJ Out Dolly", 101, 10,
        "Special 19 - Ent 01 to Ent 02 Orbit", 102, 10,
        "Special 20 - Pyro Chase", 103, 10,
        "Special 21 - Light Chase", 104, 10,
        "Special 22 - Snake", 105, 10,
        "Special 23 - Pendulum", 106, 10,
        "Special 24 - Loop de Loop", 107, 10
    };

    /// <summary>
    /// Returns the same list on every call, so any change a caller makes is seen by every later
    /// reader.
    /// </summary>
    public static List<ShowEntry> All
    {
        get
        {
            Build();
            return s_all;
        }
    }

    public static ShowEntry Find(string key)
    {
        Build();
        ShowEntry e;
        // A null key returns null before the lookup, since a Dictionary throws on a null key.
        return (key != null && s_byKey.TryGetValue(key, out e)) ? e : null;
    }

    public static int Group(string key)   // which group an entry lives under
    {
        ShowEntry e = Find(key);
        // -1 when the key isn't in the catalog.
        return e == null ? -1 : Array.IndexOf(GROUPS, e.Group);
    }

    static void Build()
    {
        if (s_all != null) return;
        List<ShowEntry> l = new List<ShowEntry>();
        // CAMERAS holds name, shot number and variant in groups of three.
        for (int i = 0; i < CAMERAS.Length; i += 3)
        {
            int variant = (int)CAMERAS[i + 2];
            // Variants 0 to 6 add to a base value (variant 4 gives 33554484), 7, 8 and 9 map to
            // fixed values, and any other variant, such as the 10 of every Still shot, gives 0.
            uint v = variant <= 6 ? (uint)(33554480 + variant) : (variant == 7 ? 33554475U : variant == 8 ? 33554476U : variant == 9 ? 33554453U : 0U);
            // The shot number goes in the low bits under 0x02 in the top byte, so shot 37 becomes
            // 0x02000025; each camera cue lasts one bar.
            l.Add(new ShowEntry { Group = "Camera", Name = (string)CAMERAS[i], Event = (uint)(0x02000000 | (int)CAMERAS[i + 1]), Variant = v, Length = 1 });
        }
        // Light scenes take 0x03000000 to 0x0300001F and light effects 0x04000000 to 0x0400000E,
        // each lasting 1/32 of a bar.
        for (int i = 0; i < 32; i++) l.Add(new ShowEntry { Group = "Lights", Name = "Light scene " + i, Event = (uint)(0x03000000 + i), Length = 1 / 32.0 });
        for (int i = 0; i < 15; i++) l.Add(new ShowEntry { Group = "Lights", Name = "Light effect " + i, Event = (uint)(0x04000000 + i), Length = 1 / 32.0 });
        for (int i = 0; i < 9; i++) l.Add(new ShowEntry { Group = "Effects", Name = "Pyro " + (i + 1), Event = (uint)(0x09000000 + i), Length = 1 });
        // Only the listed screen-effect numbers get entries, each lasting 1/16 of a bar.
        foreach (int sc in new[] { 0, 2, 4, 5, 6, 7, 8, 21, 22, 24, 30, 31, 32, 34, 35, 36, 37, 38, 39, 40, 41, 42, 44, 45, 46, 47, 48, 50, 51, 54, 56, 57, 77, 78, 81, 82, 83, 84, 90, 91, 92, 93, 95 })
            l.Add(new ShowEntry { Group = "Effects", Name = "Screen effect " + sc, Event = (uint)(0x0D000000 + sc), Length = 1 / 16.0 });
        for (int sc = 0; sc < 24; sc++) l.Add(new ShowEntry { Group = "Effects", Name = "Video screens effect " + sc, Event = (uint)(0x07000000 + sc), Length = 1 });
        // Clips keep counting from the effects' event values but are named from 0, so clip 0 is
        // 0x07000018 and lasts four bars.
        for (int sc = 24; sc < 47; sc++) l.Add(new ShowEntry { Group = "Effects", Name = "Video screens clip " + (sc - 24), Event = (uint)(0x07000000 + sc), Length = 4 });
        string[] cheers = { "Cheer small short", "Cheer start (outro)", "Cheer end (into filler)", "Cheer small long", "Cheer big short", "Cheer big long", "Whistles", "Claps" };
        // The eight crowd sounds run from 0x01000003 to 0x0100000A, in the order of the names
        // above.
        for (int i = 0; i < cheers.Length; i++) l.Add(new ShowEntry { Group = "Crowd", Name = cheers[i], Event = (uint)(0x01000003 + i), Length = 1 / 32.0 });
        for (int i = 0; i < 3; i++) l.Add(new ShowEntry { Group = "Crowd", Name = "Energy " + (i + 1), Event = (uint)(0x0C000013 + i), Length = 1 / 32.0 });
        s_all = l;
        s_byKey = new Dictionary<string, ShowEntry>();
        // A repeated key would keep the later entry here, while All would still list both.
        foreach (ShowEntry e in l) s_byKey[e.Key] = e;
    }
}
