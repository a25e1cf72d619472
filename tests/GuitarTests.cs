/*
 * Checks the guitar part: placing notes on guitar lanes through the Lanes helper, which clicks and
 * drags by lane and bar, and importing a .chart file. Guitar types run from 2000 in steps of ten
 * per difficulty, with expert at 2030, the fret in the units and 5 meaning star power.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class GuitarTests
{
    [Fact]
    public void GuitarLanesPlaceTheChosenDifficultysNotes()
    {
        var l = new Lanes();
        l.Editor.ToolKind = "guitar";
        // No guitar lanes exist until the guitar box is ticked, so the click places nothing.
        // Ticking the box also sets Project.Djh1.
        l.Click(10, 1);                                  // no guitar part: no guitar lanes
        Assert.Empty(l.Editor.Project.Notes);
        Help.Get<CheckBox>(l.Editor, "guitarBox").Checked = true;
        Assert.True(l.Editor.Project.Djh1);
        l.Click(10, 1);
        l.Drag(12, 1.5, 2);
        // A plain click makes a 1/32 note and the drag from 1.5 to 2 makes a 0.5-long one. Holding
        // Shift marks the note "hopo".
        Help.Holding(Keys.Shift, () => l.Click(11, 3));
        Assert.Equal(1.0 / 32, l.At(1, 2030).Length);
        Assert.Equal(0.5, l.At(1.5, 2032).Length);
        Assert.Equal("hopo", l.At(3, 2031).Text);
        Help.Get<ComboBox>(l.Editor, "guitarDiffBox").SelectedIndex = 0;
        try
        {
            l.Click(10, 1);
            Assert.NotNull(l.At(1, 2000));
            // A right press removes easy's note at bar 1, and expert's note at the same bar stays.
            Help.Mouse(l.T, "MouseDown", MouseButtons.Right, l.X(1) + 3, l.Y(10));   // only this difficulty's
            Assert.Null(l.At(1, 2000));
            Assert.NotNull(l.At(1, 2030));
            // star power: a click is a bar; a new phrase replaces those it overlaps
            l.Click(15, 1);
            Assert.Equal(1, l.At(1, 2005).Length);
            // The 1.5-bar phrase from 1.5 overlaps the one at 1 and replaces it, leaving a single
            // phrase.
            l.Drag(15, 1.5, 3);
            Assert.Equal(1.5, l.Editor.Project.Notes.Single(n => n.Type == 2005 && n.Bar == 1.5).Length);
            Assert.Single(l.Editor.Project.Notes, n => n.Type == 2005);
            l.Editor.ToolKind = "tap";
            l.Click(10, 4);
            Assert.StartsWith("Pick the Guitar tool", Help.Get<Label>(l.Editor, "status").Text);
        }
        finally { Help.Get<ComboBox>(l.Editor, "guitarDiffBox").SelectedIndex = 3; }
    }

    /// <summary>
    /// Resolution is ticks per beat, and B sets the tempo in thousandths of a beat per minute.
    /// </summary>
    const string CHART = @"[Song]
{
  Resolution = 192
  Offset = 0.5
}
[SyncTrack]
{
  0 = B 120000
  768 = B 60000
}
[ExpertSingle]
{
  0 = N 0 0
  192 = N 7 0
  192 = N 5 0
  384 = N 2 96
  768 = N 1 384
  768 = S 2 768
}
";

    [Fact]
    public void ImportingAChartReplacesOnlyTheGuitarNotes()
    {
        var editor = Help.Editor(Help.Folder());
        editor.PlaceAt(0, 1, 1, false, false);
        editor.Project.Notes.Add(new SongNote { Bar = 7, Type = 2033, Length = 0.03125 });
        string chart = Path.Combine(Help.Folder(), "notes.chart");
        File.WriteAllText(chart, CHART);
        var said = Help.Answering(DialogResult.OK, () => Help.Button(editor, "Import guitar .chart...").PerformClick(), chart);
        Assert.Equal(new[] { "Replace the guitar part with the chart's?" }, said);
        // The status counts 4 notes; the star power phrase is not among them.
        Assert.Equal("Imported the guitar part: Expert 4 notes.", Help.Get<Label>(editor, "status").Text);
        Assert.True(Help.Get<CheckBox>(editor, "guitarBox").Checked);
        var guitar = editor.Project.Notes.Where(n => SongExport.IsGuitar(n.Type)).OrderBy(n => n.Bar).ThenBy(n => n.Type)
            .Select(n => n.Bar + " " + n.Type + " " + n.Length + " " + n.Text);
        // 120 BPM to tick 768, then 60; the offset is 0.5 s; a bar in the editor is 2 s
        Assert.Equal(new[] { "0.25 2030 0.03125 ", "0.5 2030 0.03125 hopo", "0.75 2032 0.125 ", "1.25 2031 1 ", "1.25 2035 2 " }, guitar);
        // The DJ note of type 0 is kept, while the expert note at bar 7 is gone.
        Assert.Single(editor.Project.Notes, n => n.Type == 0);

        File.WriteAllText(chart, "[Song]\n{\n  Resolution = 192\n}\n[ExpertDrums]\n{\n  0 = N 0 0\n}\n");
        said = Help.Answering(DialogResult.OK, () => Help.Button(editor, "Import guitar .chart...").PerformClick(), chart);
        // A chart with no Single part is refused, and the five guitar notes stay as they were.
        Assert.Equal(new[] { "Nothing to import: no guitar parts (EasySingle ... ExpertSingle) in it." }, said);
        Assert.Equal(5, editor.Project.Notes.Count(n => SongExport.IsGuitar(n.Type)));
    }
}
