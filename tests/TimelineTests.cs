/*
 * Drives the timeline by calling its mouse handlers at points Lanes works out: x from a bar
 * through the editor's tempo and the timeline's SecondsToX, y from a row through its private
 * RowHeight. Each test picks a tool, clicks or drags, then finds notes by bar and type, or reads
 * show cues, the status label or the view fields.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The timeline as the mouse reaches it: x from a bar, y from a row.
class Lanes
{
    public readonly SongEditorForm Editor = Help.Editor(Help.Folder());
    public readonly Timeline T;
    public Lanes() { T = Help.Get<Timeline>(Editor, "timeline"); }
    int RowH { get { return (int)typeof(Timeline).GetProperty("RowHeight", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(T); } }
    public int X(double bar) { return (int)Help.Call(T, "SecondsToX", Editor.BarToSeconds(bar)); }
    /// <summary>
    /// Rows start 22 px down, below the ruler, and within picks a point inside the row: with a 40
    /// px row, row 3 at 0.2 is 22 + 120 + 8 = 150.
    /// </summary>
    public int Y(int row, double within = 0.5) { return 22 + row * RowH + (int)(RowH * within); }
    public void Click(int row, double bar, MouseButtons button = MouseButtons.Left, double within = 0.5)
    {
        Drag(row, bar, bar, button, within);
    }
    public void Drag(int row, double from, double to, MouseButtons button = MouseButtons.Left, double within = 0.5)
    {
        Help.Mouse(T, "MouseDown", button, X(from), Y(row, within));
        Help.Mouse(T, "MouseMove", MouseButtons.None, X(to), Y(row, within));
        Help.Mouse(T, "MouseUp", button, X(to), Y(row, within));
    }
    /// <summary>
    /// Bars are compared exactly, and SingleOrDefault throws if two notes share that bar and type.
    /// </summary>
    public SongNote At(double bar, int type) { return Editor.Project.Notes.SingleOrDefault(n => n.Type == type && n.Bar == bar); }
}

public class TimelineTests
{
    [Fact]
    public void TapsAndHoldsArePlacedReplacedResizedAndDeleted()
    {
        var l = new Lanes();
        l.Click(0, 1);
        // A plain click gives a tap of 1/32 bar.
        Assert.Equal(1.0 / 32, l.At(1, 0).Length);
        l.Drag(1, 1.5, 2.5);
        Assert.Equal(1, l.At(1.5, 2).Length);
        l.Click(0, 1);                               // the same row and bar: replaced
        Assert.Equal(2, l.Editor.Project.Notes.Count);
        // the hold's end dragged out to bar 3
        Help.Mouse(l.T, "MouseDown", MouseButtons.Left, l.X(2.5), l.Y(1));
        Help.Mouse(l.T, "MouseMove", MouseButtons.Left, l.X(3), l.Y(1));
        Help.Mouse(l.T, "MouseUp", MouseButtons.Left, l.X(3), l.Y(1));
        // Pressing on the hold's end at 2.5 and moving to 3 makes it 3 − 1.5 = 1.5 bars.
        Assert.Equal(1.5, l.At(1.5, 2).Length);
        // right-click: the nearest within 12 px, else nothing
        Help.Mouse(l.T, "MouseDown", MouseButtons.Right, l.X(1) + 14, l.Y(0));
        Assert.NotNull(l.At(1, 0));
        Help.Mouse(l.T, "MouseDown", MouseButtons.Right, l.X(1) + 8, l.Y(0));
        Assert.Null(l.At(1, 0));
    }

    [Fact]
    public void EachToolGoesOnItsOwnRows()
    {
        var l = new Lanes();
        var kinds = new[] { "up", "down", "any" };
        for (int i = 0; i < 3; i++)
        {
            l.Editor.ToolKind = kinds[i];
            l.Click(0, 1 + i);
            l.Click(2, 1 + i);
            l.Click(1, 1 + i);                       // not on the red lane
        }
        Assert.Equal(new[] { 3, 4, 5, 6, 7, 8 }, l.Editor.Project.Notes.Select(n => n.Type).OrderBy(t => t));
        // The up tool's note at bar 1 is 1/16 bar, twice a tap.
        Assert.Equal(1.0 / 16, l.At(1, 3).Length);
        Assert.StartsWith("That tool goes on another row", Help.Get<Label>(l.Editor, "status").Text);
        l.Editor.Project.Notes.Clear();

        // the crossfader row: lanes, spikes by the half of the row (Shift: the middle), free crossfades
        foreach (var t in new[] { "cfl", "cfc", "cfr" }) { l.Editor.ToolKind = t; l.Click(3, 1); }
        // cfl, cfc and cfr all land on bar 1 of row 3, and only the last, cfr's type 9, is left.
        Assert.Equal(9, l.Editor.Project.Notes.Single().Type);      // the same row and bar: the last one stays
        l.Editor.ToolKind = "spike";
        l.Click(3, 2, within: 0.2);
        l.Click(3, 2.5, within: 0.8);
        Help.Holding(Keys.Shift, () => l.Click(3, 3));
        // The upper part of the row gave type 27, the lower 28, and Shift gave 29 wherever the
        // click fell.
        Assert.NotNull(l.At(2, 27));
        Assert.NotNull(l.At(2.5, 28));
        Assert.NotNull(l.At(3, 29));
        l.Editor.ToolKind = "ffade";
        l.Click(3, 4);
        Assert.Equal(1, l.At(4, 17).Length);
        l.Drag(3, 4.5, 5);
        // The drag from 4.5 to 5 makes a half-bar fade, and the fade at bar 4 is gone.
        Assert.Null(l.At(4, 17));
        Assert.Equal(0.5, l.At(4.5, 17).Length);

        // effects by the half of the row (Shift: all decks), euphoria and freestyle spans a bar long
        l.Editor.ToolKind = "fx";
        l.Click(4, 1, within: 0.2);
        l.Click(4, 2.5, within: 0.8);
        Help.Holding(Keys.Shift, () => l.Click(4, 4));
        // Upper part type 12 with a bar's length, lower part 13, Shift type 22.
        Assert.Equal(1, l.At(1, 12).Length);
        Assert.NotNull(l.At(2.5, 13));
        Assert.NotNull(l.At(4, 22));
        l.Editor.ToolKind = "euph";
        l.Drag(5, 1, 3);
        Assert.Equal(2, l.At(1, 15).Length);
        l.Editor.ToolKind = "free";
        l.Click(5, 4);
        Assert.Equal("0", l.At(4, 16).Text);
        Assert.Equal(1, l.At(4, 16).Length);

        // free scratches on green or blue
        l.Editor.ToolKind = "fscratch";
        l.Click(0, 1);
        l.Click(2, 1);
        Assert.Equal(0.125, l.At(1, 31).Length);
        Assert.NotNull(l.At(1, 32));
    }

    [Fact]
    public void SectionNamesGoOnTheRuler()
    {
        var l = new Lanes();
        l.Editor.ToolKind = "section";
        // y = 10 is above the rows, on the ruler; fill answers the editor's text prompt with
        // "Intro", and the name is kept as type 1000.
        Help.Answering(DialogResult.OK, () => Help.Mouse(l.T, "MouseDown", MouseButtons.Left, l.X(1), 10), fill: Help.Type("Intro"));
        Assert.Equal("Intro", l.At(1, 1000).Text);
        // A click 5 px to the right still gives bar 1, so the name there is replaced.
        Help.Answering(DialogResult.OK, () => Help.Mouse(l.T, "MouseDown", MouseButtons.Left, l.X(1) + 5, 10), fill: Help.Type("Verse"));
        Assert.Equal("Verse", l.At(1, 1000).Text);
        l.Editor.ToolKind = "tap";
        // Right-click on the ruler removes the name even with the tap tool picked.
        Help.Mouse(l.T, "MouseDown", MouseButtons.Right, l.X(1) + 5, 10);
        Assert.Empty(l.Editor.Project.Notes);
        // the tool on a lane of the highway says where section names go
        l.Editor.ToolKind = "section";
        Assert.Equal("Section names go on the timeline's top ruler (click it with Section name picked).", l.Editor.PlaceAt(0, 1, 1, false, false));
    }

    [Fact]
    public void ShowCuesGoOnTheirGroupsRowAndRightClickRemovesTheRunningCamera()
    {
        var l = new Lanes();
        var showBox = Help.Get<ComboBox>(l.Editor, "showBox");
        showBox.SelectedItem = ShowCatalog.Find("Lights: Light scene 3");
        Assert.Equal("show", l.Editor.ToolKind);
        // The cue goes to its group's row, not the one clicked, and the status says so.
        l.Click(6, 1);                                // clicked on the camera row
        var cue = l.Editor.Project.Show.Single();
        Assert.Equal("Lights: Light scene 3", cue.Cue);
        Assert.Equal(1.0 / 32, cue.Length);
        Assert.Equal("Light scene 3 went on the Lights row.", Help.Get<Label>(l.Editor, "status").Text);
        showBox.SelectedItem = ShowCatalog.Find("Camera: Long Still");
        l.Click(6, 1);
        l.Drag(6, 3, 3.5);
        Assert.Equal(0.5, l.Editor.Project.Show.Single(c => c.Bar == 3).Length);
        // At bar 2 the running camera is the Long Still from bar 1, so it goes; the light cue at
        // bar 1 and the camera at 3 stay.
        Help.Mouse(l.T, "MouseDown", MouseButtons.Right, l.X(2), l.Y(6));
        Assert.Equal(new[] { 1.0, 3.0 }, l.Editor.Project.Show.Select(c => c.Bar).OrderBy(b => b));
        Assert.DoesNotContain(l.Editor.Project.Show, c => c.Cue == "Camera: Long Still" && c.Bar == 1);
    }

    [Fact]
    public void TheWheelScrollsAndCtrlWheelZoomsAroundTheMouse()
    {
        var l = new Lanes();
        int x = l.X(2);
        Help.Holding(Keys.Control, () => Help.Mouse(l.T, "MouseWheel", MouseButtons.None, x, 100, 120));
        Assert.Equal(150, Help.Get<double>(l.T, "pxPerSecond"));
        // Zooming to 150 px per second keeps bar 2 within a pixel of where the mouse was.
        Assert.InRange(l.X(2), x - 1, x + 1);
        double start = Help.Get<double>(l.T, "viewStart");
        Help.Mouse(l.T, "MouseWheel", MouseButtons.None, x, 100, -120);
        // One notch down scrolls 150 px, which at 150 px per second is one second.
        Assert.Equal(start + 150 / 150.0, Help.Get<double>(l.T, "viewStart"), 6);
    }
}
