using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PlaybackTests
{
    static int Position(string alias) { return int.Parse(Mci.Send("status " + alias + " position")); }

    [Fact]
    public void PlayStartsEveryDeckFromTheCursorAndPauseLeavesTheCursorWhereItWasHeard()
    {
        var editor = Help.Editor(Help.Folder());
        Assert.True((bool)Help.Call(editor, "LoadStem", 2, Help.Mp3(Help.Folder(), "red.mp3", 400)));
        editor.CursorSeconds = 3;
        editor.TogglePlay();
        Assert.True(editor.Playing);
        foreach (string deck in new[] { "deck0", "deck1", "deck2" })
            Assert.InRange(Position(deck), 3000, 3500);
        editor.TogglePlay();
        Assert.False(editor.Playing);
        Assert.InRange(editor.CursorSeconds, 3, 3.5);
        // paused, the decks hold where the cursor stopped
        Assert.InRange(Position("deck0") / 1000.0, editor.CursorSeconds - 0.1, editor.CursorSeconds + 0.1);

        // one song: the blue deck has no player of its own
        Help.Get<CheckBox>(editor, "oneSongBox").Checked = true;
        editor.TogglePlay();
        Assert.Equal("", Mci.Send("status deck1 position"));
        editor.StopPlay();
    }

    [Fact]
    public void NewOrOpeningAProjectWhilePlayingStopsEveryDeck()
    {
        var editor = Help.Editor(Help.Folder());
        string path = Path.Combine(Help.Folder(), "two decks.djhsong");
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Save project").PerformClick(), path);
        Assert.True((bool)Help.Call(editor, "LoadStem", 2, Help.Mp3(Help.Folder(), "red.mp3", 400)));
        editor.TogglePlay();
        Help.Answering(DialogResult.OK, () => Help.Button(editor, "Open project...").PerformClick(), path);
        editor.TogglePlay();
        Help.Button(editor, "New").PerformClick();
        Assert.False(editor.Playing);
        // the old red layer, left out of the opened project, and the decks that New cleared hold still
        int red = Position("deck2"), green = Position("deck0");
        Thread.Sleep(100);
        Assert.Equal(red, Position("deck2"));
        Assert.Equal(green, Position("deck0"));
    }

    [Fact]
    public void TheFreestyleSamplesOfTheNotesCrossedArePlayedOnceAndNothingAfterAJump()
    {
        var editor = Help.Editor(Help.Folder());
        editor.ToolKind = "free";
        editor.PlaceAt(5, 1, 1, false, false);      // bar 1 is 2 s in, sample 0
        editor.Project.Notes.Add(new SongNote { Bar = 2, Type = 31, Length = 0.125 });    // 4 s in, sample 2
        Mci.Send("close all");
        Help.Call(editor, "FreestyleSoundsBetween", 1.5, 2.0);
        // the song moment of sample 0 is the first note using it: 2 s
        Assert.InRange(Position("fs0"), 2000, 2200);
        Assert.Equal("", Mci.Send("status fs2 position"));
        Mci.Send("close all");
        Help.Call(editor, "FreestyleSoundsBetween", 2.0, 2.5);     // the note at 2 s was played on the tick before
        Help.Call(editor, "FreestyleSoundsBetween", 2.5, 4.5);     // a jump of more than a second
        Help.Call(editor, "FreestyleSoundsBetween", 4.5, 4.0);     // and backwards
        Assert.Equal("", Mci.Send("status fs0 position"));
        Assert.Equal("", Mci.Send("status fs2 position"));
        Help.Call(editor, "FreestyleSoundsBetween", 3.5, 4.0);
        Assert.InRange(Position("fs2"), 4000, 4200);
    }

    [Fact]
    public void AtFullSpeedTheCursorFollowsTheMp3AndAtReducedSpeedTheClock()
    {
        var editor = Help.Editor(Help.Folder());
        editor.TogglePlay();
        Mci.Send("play deck0 from 10000");                                  // the MP3 moved on
        Assert.InRange(editor.PlaySeconds, 10, 10.5);
        Help.Get<ComboBox>(editor, "speedPlayBox").SelectedIndex = 2;       // 50%, from where it was heard
        Mci.Send("play deck0 from 30000");
        Assert.InRange(editor.PlaySeconds, 10, 10.5);
        editor.StopPlay();
        Help.Get<ComboBox>(editor, "speedPlayBox").SelectedIndex = 0;
    }

    [Fact]
    public void TheLanesStripsSetVolumeMuteAndSolo()
    {
        var lanes = new Lanes();
        var editor = lanes.Editor;
        var timeline = lanes.T;
        int green = lanes.Y(0), red = lanes.Y(1), blue = lanes.Y(2);
        Help.Mouse(timeline, "MouseDown", MouseButtons.Left, 83, green);
        Help.Mouse(timeline, "MouseUp", MouseButtons.Left, 83, green);
        Assert.Equal(50, editor.layerVolume[0]);
        Help.Mouse(timeline, "MouseDown", MouseButtons.Left, 47, blue);      // the speaker: mute
        Assert.False(editor.layerOn[1]);
        Help.Mouse(timeline, "MouseDown", MouseButtons.Left, 47, blue);
        Assert.True(editor.layerOn[1]);
        Help.Mouse(timeline, "MouseDown", MouseButtons.Right, 47, green);    // solo
        Assert.Equal(new[] { true, false, false, false }, editor.layerOn);
        Help.Mouse(timeline, "MouseDown", MouseButtons.Right, 47, green);    // again: all back on
        Assert.Equal(new[] { true, true, true, true }, editor.layerOn);
        Help.Mouse(timeline, "MouseDown", MouseButtons.Left, 47, red);       // no red layer: a click for the notes
        Assert.True(editor.layerOn[2]);

        // the Layers window
        Help.Button(editor, "Layers...").PerformClick();
        var layers = Help.Get<Form>(editor, "layersForm");
        Help.All(layers).OfType<Button>().Where(b => b.Text == "Solo").ElementAt(1).PerformClick();
        Assert.Equal(new[] { false, true, false, false }, editor.layerOn);
        Help.Button(layers, "All on").PerformClick();
        Assert.Equal(new[] { true, true, true, true }, editor.layerOn);
        layers.Close();
    }
}
