/*
 * Saves and opens .djhsong projects through the editor's own buttons, with Help.Answering giving
 * each file dialog its path and collecting what the message boxes say. The checks cover a round
 * trip into a fresh editor, the song settings in the saved JSON, and a hand-written project with
 * no note or show lists.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class ProjectTests
{
    [Fact]
    public void OpeningAProjectReadsItBackAndReloadsItsDecks()
    {
        var editor = Help.Editor(Help.Folder());
        editor.PlaceAt(0, 1, 1, false, false);
        string path = Path.Combine(Help.Folder(), "mix.djhsong");
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Save project").PerformClick(), path);
        Assert.True(File.Exists(path));

        // A second editor with no songs folder and no decks, so its decks can only come from the
        // opened project.
        var other = Program.Open(new string[0]);
        other.Show();
        var said = Help.Answering(DialogResult.OK, () => Help.Button(other, "Open project...").PerformClick(), path);
        // Nothing is asked here; compare the last test, where the editor holds a note and opening
        // asks to start again.
        Assert.Empty(said);
        Assert.Single(other.Project.Notes);
        Assert.NotNull(other.Stem(0));
        Assert.NotNull(other.Stem(1));
    }

    [Fact]
    public void TheSongSettingsAreSavedOverTheSamePath()
    {
        var editor = Help.Editor(Help.Folder());
        Help.Get<TextBox>(editor, "nameBox").Text = "Night Mix";
        Help.Get<TextBox>(editor, "artistBox").Text = "DJ X";
        Help.Get<NumericUpDown>(editor, "bpmBox").Value = 100;
        Assert.Equal(100, editor.Project.Bpm);
        // At 100 bpm a bar is 60 / 100 × 4 = 2.4 s; the 0.5 s offset below then puts bar 1 at 2.9
        // s.
        Assert.Equal(2.4, editor.BarToSeconds(1), 9);
        Help.Get<NumericUpDown>(editor, "offsetBox").Value = 0.5M;
        Assert.Equal(2.9, editor.BarToSeconds(1), 9);
        Help.Get<NumericUpDown>(editor, "speedBox").Value = 3;
        Help.Get<ComboBox>(editor, "snapBox").SelectedIndex = 0;
        Assert.Equal(0.25, editor.SnapBars);
        string path = Path.Combine(Help.Folder(), "mix.djhsong"), elsewhere = Path.Combine(Help.Folder(), "other.djhsong");
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Save project").PerformClick(), path);
        // Once saved, the project keeps its path: after the file is deleted, the second save
        // writes it again, and elsewhere is never written.
        File.Delete(path);
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Save project").PerformClick(), elsewhere);
        Assert.False(File.Exists(elsewhere));
        string json = File.ReadAllText(path);
        foreach (string field in new[] { "\"Name\":\"Night Mix\"", "\"Artist\":\"DJ X\"", "\"Bpm\":100", "\"OffsetSeconds\":0.5", "\"DeckSpeed\":3" })
            Assert.Contains(field, json);
    }

    [Fact]
    public void AProjectWithoutListsOrWithOneSongOpens()
    {
        string d = Help.Folder();
        string song = Help.Mp3(d, "song.mp3", 100), other = Help.Mp3(d, "other.mp3", 50);
        string path = Path.Combine(d, "hand.djhsong");
        // Only a name, the OneSong flag and two MP3 paths; there are no Notes or Show keys.
        File.WriteAllText(path, "{\"Name\":\"Hand\",\"OneSong\":true,\"GreenMp3\":\"" + song + "\",\"BlueMp3\":\"" + other + "\"}");
        var editor = Help.Editor(Help.Folder());
        editor.PlaceAt(0, 1, 1, false, false);
        var said = Help.Answering(DialogResult.OK, () => Help.Button(editor, "Open project...").PerformClick(), path);
        Assert.Equal(new[] { "Start again? Notes not saved are lost." }, said);
        Assert.Empty(editor.Project.Notes);
        Assert.Empty(editor.Project.Show);
        // With OneSong both decks hold the same stem, loaded from GreenMp3's 100 frames; BlueMp3's
        // 50 frames are not used.
        Assert.Same(editor.Stem(0), editor.Stem(1));
        Assert.Equal(100, editor.Stem(1).Frames);
        Assert.True(Help.Get<CheckBox>(editor, "oneSongBox").Checked);
        Assert.Equal("Hand", Help.Get<TextBox>(editor, "nameBox").Text);
    }
}
