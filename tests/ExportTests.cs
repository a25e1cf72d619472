/*
 * Checks the files SongExport writes: the .xmk chart and show records, the FSB sound bank, and,
 * through the editor's Export button, the whole custom-song folder with its info files. Records is
 * the shared reader, and FirstGameTests uses it too. It checks the header of a big-endian file of
 * 16-byte records followed by a string block, then prints each record as text, so tests compare
 * plain strings. Project builds a small chart, and the expected records of the first test are
 * traced from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class ExportTests
{
    /// <summary>
    /// Reads the four bytes at o as a big-endian unsigned integer whatever the machine's byte
    /// order. F reinterprets those same bits as a float.
    /// </summary>
    static uint Be(byte[] b, int o) { return (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]); }
    static float F(byte[] b, int o) { return BitConverter.ToSingle(BitConverter.GetBytes(Be(b, o)), 0); }

    // an .xmk or .fsgmub file's records as "bar type length extra", after checking its header
    public static List<string> Records(byte[] b)
    {
        // Standard reflected CRC-32 (polynomial 0xEDB88320, started at all ones, inverted at the
        // end) over every byte after the first eight, so the stored checksum at offset 4 covers
        // neither itself nor the version word.
        uint crc = 0xFFFFFFFF;
        for (int i = 8; i < b.Length; i++)
        {
            crc ^= b[i];
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        Assert.Equal(2u, Be(b, 0));
        Assert.Equal(~crc, Be(b, 4));
        // The record count at offset 8 and the string length at offset 12 must account for every
        // byte. For example, 3 records and 9 string bytes make 16 + 48 + 9 = 73 bytes.
        Assert.Equal(b.Length, 16 + (int)Be(b, 8) * 16 + (int)Be(b, 12));
        // Each record prints as bar (float), type, length (float) and extra, so a length of 1/16
        // shows as 0.0625.
        return Enumerable.Range(0, (int)Be(b, 8)).Select(i => 16 + i * 16)
            .Select(o => F(b, o) + " " + Be(b, o + 4) + " " + F(b, o + 8) + " " + Be(b, o + 12)).ToList();
    }

    /// <summary>
    /// Bars are the chart's unit. A type-1000 note carrying Text is a section name, and it ends up
    /// in the string block.
    /// </summary>
    static SongProject Project()
    {
        var p = new SongProject { Artist = "Me" };
        Action<double, int, double> add = (bar, type, len) => p.Notes.Add(new SongNote { Bar = bar, Type = type, Length = len });
        add(0, 0, 1.0 / 32);
        add(1, 3, 1.0 / 16); add(1.5, 7, 1.0 / 16); add(3, 5, 1.0 / 16);      // two green scratches share a zone
        add(2, 11, 0); add(2.5, 27, 0);                                         // a lane to the left, a spike in it
        add(4, 31, 0.125);                                                      // a free scratch
        add(5, 17, 0.3);                                                        // a free crossfade
        p.Notes.Add(new SongNote { Bar = 0.5, Type = 1000, Text = "Intro" });
        return p;
    }

    [Fact]
    public void TheChartHoldsTheTempoTheStringsTheLanesAroundSpikesAndTheZones()
    {
        byte[] chart = SongExport.Chart(Project(), 8);
        var r = Records(chart);
        // The first three records are fixed. The first one carries the bit pattern of 120f in its
        // extra field.
        Assert.Equal(new[] { "0 184549378 0 " + BitConverter.ToUInt32(BitConverter.GetBytes(120f), 0), "0 184549377 0 500000", "0 4294967295 0 0" }, r.Take(3));
        // the strings: the artist at bar 0, the section at its bar, each an offset from the records' start
        string strings = Encoding.UTF8.GetString(chart, 16 + r.Count * 16, (int)Be(chart, 12));
        Assert.Equal("Me\0Intro\0", strings);
        // The artist's record points at r.Count × 16, just past the records. "Intro" sits 3 bytes
        // further on, after "Me" and its terminator.
        Assert.Contains("0 184549375 0 " + r.Count * 16, r);
        Assert.Contains("0.5 167772159 0 " + (r.Count * 16 + 3), r);
        // Lanes are cut around the 1/16-long spike at 2.5. The lane from 2 runs 0.5 bars up to the
        // spike and resumes at 2.5625 until the crossfade at 5. The crossfade holds for 0.3 bars,
        // and the last lane then runs to bar 8, the length passed to Chart (5.3 + 2.7).
        Assert.Equal(new[] { "0 10 2 100", "2 11 0.5 100", "2.5625 11 2.4375 100", "5 10 0.3 100", "5.3 11 2.7 100" },
            r.Where(x => new[] { " 9 ", " 10 ", " 11 " }.Any(x.Contains)));
        Assert.Contains("2.5 27 0.0625 100", r);
        // The scratches at 1 and 1.5 merge into one zone that ends where the second one ends, at
        // 1.5625. The lone scratch at 3 and the free scratch at 4 each get a zone of their own.
        Assert.Equal(new[] { "1 20 0.5625 100", "3 20 0.0625 100", "4 20 0.125 100" }, r.Where(x => x.Contains(" 20 ")));
        Assert.Contains("4 16 0.125 2", r);
        // The free crossfade is cut into 0.125-bar type-31 pieces from bar 5, with the last one
        // trimmed to 0.05 so it ends at 5.3, where the type-32 span also ends.
        Assert.Equal(new[] { "5 31 0.125 100", "5 32 0.3 100", "5.125 31 0.125 100", "5.25 31 0.05 100" }, r.Where(x => x.Contains(" 31 ") || x.Contains(" 32 ")));
        // The type-0 note keeps its bar and length, with an extra of 0.
        Assert.Contains("0 0 0.03125 0", r);
    }

    [Fact]
    public void TheShowFillsOnlyTheGroupsWithNoPlacedCue()
    {
        var p = new SongProject();
        p.Notes.Add(new SongNote { Bar = 4, Type = 15, Length = 2 });
        p.Show.Add(new ShowCue { Bar = 1, Cue = "Effects: Pyro 2", Length = 0.5 });
        p.Show.Add(new ShowCue { Bar = 2, Cue = "Not: in the catalogue" });
        // Each show record is a (bar, code, length) tuple, printed here as one string.
        var r = SongExport.ShowRecords(p, 16).Select(x => x.Item1 + " " + x.Item2 + " " + x.Item3).ToList();
        // automatic cameras: near ones every 4 bars, the special moves in the euphoria
        Assert.Equal(new[] { 0.0, 4, 6, 10, 14 }, SongExport.ShowRecords(p, 16).Where(x => x.Item2 >> 24 == 2 && x.Item3 > 1.0 / 32).Select(x => x.Item1));
        Assert.Contains("4 " + 0x02000056 + " 2", r);          // Special 03 - Pulse Zoom
        // The placed cue gives two records, each with its 0.5 length.
        Assert.Contains("1 " + 0x08FFFFFF + " 0.5", r);         // the placed pyro
        Assert.Contains("1 " + 0x09000001 + " 0.5", r);
        Assert.DoesNotContain(r, x => x.StartsWith("4 " + 0x09000000));    // no automatic effects beside a placed one
        Assert.Contains("0 67108863 1", r);                     // automatic lights
        Assert.Contains("4 67108872 0.03125", r);               // flashing in the euphoria
        Assert.Contains("4 201326613 0.03125", r);              // the crowd

        // With the auto show off and no cue placed, nothing is produced.
        var none = new SongProject { AutoShow = false };
        Assert.Empty(SongExport.ShowRecords(none, 16));
        // The visual file's first record repeats the chart's second fixed record.
        var visual = Records(SongExport.Visual(p, 16));
        Assert.Equal("0 184549377 0 500000", visual[0]);
    }

    [Fact]
    public void TheFsbInterleavesTheStreamsPaddedWithSilenceWhereOneIsMissing()
    {
        string d = Help.Folder();
        string e;
        // Stem a has 3 frames, stem b has 5, and the third stem passed is null.
        var a = Mp3Stem.Load(Help.Mp3(d, "a.mp3", 3), out e);
        var b = Mp3Stem.Load(Help.Mp3(d, "b.mp3", 5), out e);
        byte[] fsb = SongExport.Fsb(a, b, null);
        Assert.Equal("FSB4", Encoding.ASCII.GetString(fsb, 0, 4));
        int payload = BitConverter.ToInt32(fsb, 12);
        Assert.Equal(3 * 3 * 432, payload);                      // 417-byte frames padded to 432, the shortest stem's count
        // The sample count at 48 + 32 follows the shortest stem: 3 frames of 1152 samples.
        Assert.Equal(3 * 1152, BitConverter.ToInt32(fsb, 48 + 32));
        Assert.Equal(6, BitConverter.ToUInt16(fsb, 48 + 62));    // two channels a stream
        // The payload is the file's tail, so it starts at the length minus its size. Frames go in
        // slots stream 0, 1, 2 for each frame index, so frame 1 of a is slot 3 and frame 1 of b is
        // slot 4.
        int data = fsb.Length - payload;
        Assert.Equal(a.Data.Skip(a.FrameAt[1]).Take(417), fsb.Skip(data + 3 * 432).Take(417));
        Assert.Equal(b.Data.Skip(b.FrameAt[1]).Take(417), fsb.Skip(data + 4 * 432).Take(417));
        // Slot 5, frame 1 of the missing stream, holds a frame header followed by zeros.
        Assert.Equal(new byte[] { 0xFF, 0xFB, 0x90, 0 }, fsb.Skip(data + 5 * 432).Take(4));    // silent
        Assert.All(fsb.Skip(data + 5 * 432 + 4).Take(428), x => Assert.Equal(0, x));
        // The 15 bytes between each 417-byte frame and its 432-byte slot end are zeros.
        Assert.All(fsb.Skip(data + 417).Take(15), x => Assert.Equal(0, x));
    }

    [Fact]
    public void ExportReplacesAnOlderCopyAndWritesTheInfoFilesAndFreestyleSounds()
    {
        string songs = Directory.CreateDirectory(Path.Combine(Help.Folder(), "songs")).FullName;
        // 2000 frames of 1152 samples at 44100 Hz last about 52.2 s, which gives the TrackDuration
        // of 52 below.
        var editor = Help.Editor(songs, 2000);
        editor.ToolKind = "free";
        // A bar lasts 2 s in the editor, so bar 4 is 8 s in.
        editor.PlaceAt(5, 4, 1, false, false);              // sample 0 first used 8 s in
        for (int i = 0; i < 16; i++) editor.Project.Notes.Add(new SongNote { Bar = 10 + i / 4.0, Type = 3, Length = 0.0625 });
        string wav = Path.Combine(Help.Folder(), "horn.wav");
        File.WriteAllBytes(wav, new byte[] { 1, 2, 3 });
        editor.Project.FreestyleSounds = new List<FreestyleSound> { new FreestyleSound { Sample = 7, File = wav, Length = 0.5 } };
        Help.Get<TextBox>(editor, "greenSongBox").Text = "Artist A - Song A";
        Help.Get<TextBox>(editor, "blueSongBox").Text = "Artist B - Song B";
        string old = Path.Combine(songs, "My mix", "old file");
        Directory.CreateDirectory(Path.GetDirectoryName(old));
        File.WriteAllText(old, "");
        // The replace question is answered OK, so the old folder's file is deleted before the
        // export.
        var said = Help.Answering(DialogResult.OK, () => Help.Button(editor, "Export song...").PerformClick());
        Assert.Equal(new[] { "\"My mix\" is already in custom songs. Replace it?" }, said);
        Assert.False(File.Exists(old));
        string djh2 = Path.Combine(songs, "My mix", "DJH2");
        // Each key is STR_CS_ plus the mix name in upper case without its space. Each song box is
        // split at " - " into artist and track.
        Assert.Equal("STR_CS_MYMIX_NAME,My mix\r\nSTR_CS_MYMIX_DJ,Me\r\nSTR_CS_MYMIX_ARTIST1,Artist A\r\nSTR_CS_MYMIX_TRACK1,Song A\r\n"
            + "STR_CS_MYMIX_ARTIST2,Artist B\r\nSTR_CS_MYMIX_TRACK2,Song B\r\n", File.ReadAllText(Path.Combine(djh2, "Info for TRAC.csv")));
        string xml = File.ReadAllText(Path.Combine(djh2, "Info for TrackListing.xml"));
        Assert.Contains("<TrackComplexity>4</TrackComplexity><TapComplexity>0</TapComplexity><CrossfadeComplexity>0</CrossfadeComplexity><ScratchComplexity>4</ScratchComplexity>", xml);
        Assert.Contains("<TrackDuration>52</TrackDuration>", xml);
        Assert.Contains("<MixName>STR_CS_MYMIX_TRACK2</MixName>", xml);
        // a set file is copied in; the rest are moments of the song, the first use or 30 s in
        Assert.Equal("0 song 0 8 0.75\r\n1 song 0 30 0.75\r\n3 song 0 30 0.75\r\n2 song 0 30 0.75\r\n7 file \"freestyle sound 7.wav\" 0.5\r\n",
            File.ReadAllText(Path.Combine(djh2, "Info for freestyle sounds.txt")));
        Assert.True(File.Exists(Path.Combine(djh2, "CS_MYMIX", "freestyle sound 7.wav")));

        // one song: the song in the third stream, the second song left out
        Help.Get<CheckBox>(editor, "oneSongBox").Checked = true;
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Export song...").PerformClick());
        Assert.DoesNotContain("ARTIST2", File.ReadAllText(Path.Combine(djh2, "Info for TRAC.csv")));
        byte[] fsb = File.ReadAllBytes(Path.Combine(djh2, "CS_MYMIX", "DJ.fsb"));
        int data = fsb.Length - BitConverter.ToInt32(fsb, 12);
        // In one-song mode the green stem's first frame fills slot 2, the third stream of frame 0.
        Assert.Equal(editor.Stem(0).Data.Skip(editor.Stem(0).FrameAt[0]).Take(417), fsb.Skip(data + 2 * 432).Take(417));
        // The fourth line, for sample 2, now has 2 where the two-song export wrote 0.
        Assert.StartsWith("2 song 2 30", File.ReadAllText(Path.Combine(djh2, "Info for freestyle sounds.txt")).Split('\n')[3]);

        // no show file with the auto show off and no cue placed
        Help.Get<CheckBox>(editor, "autoShowBox").Checked = false;
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Export song...").PerformClick());
        // Only the visual file is left out; the chart is still written.
        Assert.False(File.Exists(Path.Combine(djh2, "CS_MYMIX", "Visual_Markup.xmk")));
        Assert.True(File.Exists(Path.Combine(djh2, "CS_MYMIX", "DJ_Expert.xmk")));

        // a mix named ".." is a folder in custom songs, and the folder above is left alone
        string above = Path.Combine(Path.GetDirectoryName(songs), "kept");
        File.WriteAllText(above, "");
        // A mix named ".." is written to a folder "__" inside songs, and the file "kept" beside
        // songs must still exist afterwards.
        Help.Get<TextBox>(editor, "nameBox").Text = "..";
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Export song...").PerformClick());
        Assert.True(File.Exists(above));
        Assert.True(File.Exists(Path.Combine(songs, "__", "DJH2", "Info for TRAC.csv")));
    }
}
