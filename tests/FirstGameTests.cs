/*
 * Checks the export for the first game: the folder layout under DJH1, the switch from SinglePlayer
 * to TwoPlayer files once a guitar part is on, and the guitar's reduced difficulties. The first
 * test makes the editor with a folder for the first game's songs, and the second leaves it out to
 * get the refusal message. The last test calls SongExport directly to trace how difficulties are
 * reduced and how DJ note types map to the first game's.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class FirstGameTests
{
    [Fact]
    public void ExportForTheFirstGameTooWritesItsLayoutWithTheGuitarPart()
    {
        string songs = Help.Folder(), first = Help.Folder();
        var editor = Help.Editor(songs, 400, new[] { "", first });
        // PlaceAt adds a note that the Medium markup lists as bar 1, type 0, length 1/32.
        editor.PlaceAt(0, 1, 1, false, false);
        Help.Get<CheckBox>(editor, "djh1Box").Checked = true;
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Export song...").PerformClick());
        string single = Path.Combine(first, "My mix", "DJH1", "CS_MYMIX", "SinglePlayer", "Medium");
        Assert.True(File.Exists(Path.Combine(single, "AudioTrack_Main.fsb")));
        Assert.Contains("1 0 0.03125 0", ExportTests.Records(File.ReadAllBytes(Path.Combine(single, "Markup_Main_P1_4.fsgmub"))));
        Assert.Contains("<IsAGuitarTrack>0</IsAGuitarTrack>", File.ReadAllText(Path.Combine(first, "My mix", "DJH1", "Info for TrackListing.xml")));

        Help.Get<CheckBox>(editor, "guitarBox").Checked = true;
        // A 300-frame guitar MP3 goes into stem slot 3, and one expert fret-4 note (type 2034) is
        // added.
        Assert.True((bool)Help.Call(editor, "LoadStem", 3, Help.Mp3(Help.Folder(), "guitar.mp3", 300)));
        editor.Project.Notes.Add(new SongNote { Bar = 1, Type = 2034, Length = 0.03125 });
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Export song...").PerformClick());
        string two = Path.Combine(first, "My mix", "DJH1", "CS_MYMIX", "TwoPlayer");
        // The guitar export removes the earlier SinglePlayer folder, so the two layouts are never
        // both present.
        Assert.False(Directory.Exists(Path.Combine(first, "My mix", "DJH1", "CS_MYMIX", "SinglePlayer")));
        Assert.True(File.Exists(Path.Combine(two, "Medium", "AudioTrack_Main_P2.fsb")));
        Assert.True(File.Exists(Path.Combine(two, "Medium", "Markup_Main_P2_4.fsgmub")));
        // the guitar's stream cut to the decks' length, a silent second stream beside it
        byte[] fsb = File.ReadAllBytes(Path.Combine(two, "Guitar", "AudioTrack_Main_P1.fsb"));
        // The payload is the decks' 400 frames × 2 streams × 432 bytes, not the guitar's own 300
        // frames.
        Assert.Equal(400 * 2 * 432, System.BitConverter.ToInt32(fsb, 12));
        // expert's fret 4 reduced: hard keeps it, medium and easy clamp it
        Assert.Equal(new[] { "1 39 0.03125 0", "1 34 0.03125 0", "1 28 0.03125 0", "1 22 0.03125 0" },
            ExportTests.Records(File.ReadAllBytes(Path.Combine(two, "Guitar", "Markup_Main_P1.fsgmub"))).OrderByDescending(r => r));
        Assert.Contains("<IsAGuitarTrack>1</IsAGuitarTrack>", File.ReadAllText(Path.Combine(first, "My mix", "DJH1", "Info for TrackListing.xml")));
    }

    [Fact]
    public void WithoutTheFirstGamesSongsFolderExportSaysSo()
    {
        var editor = Help.Editor(Help.Folder());
        editor.PlaceAt(0, 1, 1, false, false);
        Help.Get<CheckBox>(editor, "djh1Box").Checked = true;
        var said = Help.Answering(DialogResult.OK, () => Help.Button(editor, "Export song...").PerformClick());
        // Only this fragment of the refusal text is checked.
        Assert.Contains(") wasn't found - untick", said.Single());
    }

    [Fact]
    public void EachDifficultyIsReducedFromTheOneAbove()
    {
        var p = new SongProject();
        System.Action<double, int, string> add = (bar, fret, text) => p.Notes.Add(new SongNote { Bar = bar, Type = 2030 + fret, Length = 0.03125, Text = text });
        add(0, 0, null); add(0, 3, null); add(0, 4, null);         // a chord
        add(0.1, 1, "hopo");                                     // close behind it, forced
        add(0.5, 2, null);
        p.Notes.Add(new SongNote { Bar = 2, Type = 2035, Length = 1 });
        // Of lists one difficulty as bar:(type − 2000) plus text. Expert starts at 2030, hard at
        // 2020, medium at 2010 and easy at 2000, and fret 5 is star power.
        string Of(int diff) { return string.Join(",", SongExport.GuitarNotes(p, diff).OrderBy(n => n.Bar).ThenBy(n => n.Type).Select(n => n.Bar + ":" + (n.Type - 2000) + n.Text)); }
        // Hard copies expert fret for fret, forcing included.
        Assert.Equal("0:20,0:23,0:24,0.1:21hopo,0.5:22,2:25", Of(2));
        // Fret 4 clamps to 3 and merges with the 3 in the chord. The note at 0.1 is less than
        // 0.125 after the chord and is dropped, and the one at 0.5 stays.
        Assert.Equal("0:10,0:13,0.5:12,2:15", Of(1));     // frets to 3, two a chord, an eighth apart, no forcing
        Assert.Equal("0:0,0.5:2,2:5", Of(0));             // frets to 2, one a chord, a quarter apart
        // a difficulty with its own notes is kept as it is
        p.Notes.Add(new SongNote { Bar = 3, Type = 2001, Length = 0.03125 });
        // Once easy has a note of its own, nothing is reduced into it, star power included.
        Assert.Equal("3:1", Of(0));

        // the DJ chart in the first game's types: zones, effects and spikes mapped, free scratches left out
        p = new SongProject();
        p.Notes.Add(new SongNote { Bar = 1, Type = 3, Length = 0.0625 });
        p.Notes.Add(new SongNote { Bar = 2, Type = 28 });
        p.Notes.Add(new SongNote { Bar = 3, Type = 22, Length = 1 });
        p.Notes.Add(new SongNote { Bar = 5, Type = 32, Length = 0.5 });
        // Djh1DjChart writes the DJ part in the first game's record types.
        var r = ExportTests.Records(SongExport.Djh1DjChart(p, 8));
        Assert.Contains("1 48 0.0625 0", r);
        Assert.Contains("2 9 0.0625 0", r);
        // The 1-bar type-22 note gives a span record and a closing 1/16 record at its end, bar 4.
        Assert.Contains("3 50 1 0", r);
        Assert.Contains("4 44 0.0625 0", r);
        Assert.DoesNotContain(r, x => x.StartsWith("5 "));
    }
}
