/*
 * Drives the editor's highway as the mouse would. At turns a lane and a song time into a screen
 * point through the highway's private Fit, TimeToY, LaneXAtY and Project, and the tests send mouse
 * events at that point, then read the notes, the status label, the cursor and the speed.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class HighwayTests
{
    // where a lane at a time is on the screen, as the highway draws it
    static System.Drawing.Point At(Highway h, int lane, double seconds)
    {
        Help.Call(h, "Fit");
        double y = (double)Help.Call(h, "TimeToY", seconds);
        // Project writes its results through its last three parameters; Invoke copies those
        // out-values back into this array, so a[2] and a[3] hold the screen point.
        object[] a = { (double)Help.Call(h, "LaneXAtY", lane, y), y, 0.0, 0.0, 0.0 };
        typeof(Highway).GetMethod("Project", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(h, a);
        return new System.Drawing.Point((int)(double)a[2], (int)(double)a[3]);
    }

    [Fact]
    public void AClickOnALanePlacesWithTheToolAndRightClickDeletes()
    {
        var editor = Help.Editor(Help.Folder());
        var h = Help.Get<Highway>(editor, "highway");
        for (int lane = 0; lane < 3; lane++)
        {
            var p = At(h, lane, 1.0);                      // bar 0.5
            Help.Mouse(h, "MouseDown", MouseButtons.Left, p.X, p.Y);
        }
        // Notes keep click order, and the lane and the type differ: lane 0 gives type 0, lane 1
        // type 2, lane 2 type 1.
        Assert.Equal(new[] { "0.5 0", "0.5 2", "0.5 1" }, editor.Project.Notes.Select(n => n.Bar + " " + n.Type));
        editor.ToolKind = "up";
        var red = At(h, 1, 1.5);
        Help.Mouse(h, "MouseDown", MouseButtons.Left, red.X, red.Y);
        Assert.Equal("Scratches and freestyle scratches go on the green or blue lane; taps on any of the three.", Help.Get<Label>(editor, "status").Text);

        // the nearest on that lane, within an eighth of a bar
        var far = At(h, 2, 1.4);          // bar 0.7
        // Bar 0.7 is 0.2 bar from lane 2's note at 0.5, more than 0.125, so nothing goes.
        Help.Mouse(h, "MouseDown", MouseButtons.Right, far.X, far.Y);
        Assert.Equal(3, editor.Project.Notes.Count);
        // Bar 0.55 is 0.05 bar away, so lane 2's type 1 note is deleted.
        var near = At(h, 2, 1.1);         // bar 0.55
        Help.Mouse(h, "MouseDown", MouseButtons.Right, near.X, near.Y);
        Assert.DoesNotContain(editor.Project.Notes, n => n.Type == 1);
        Assert.Equal(2, editor.Project.Notes.Count);
    }

    [Fact]
    public void TheWheelMovesTheCursorByASnapStepAndCtrlWheelChangesTheNoteSpeed()
    {
        var editor = Help.Editor(Help.Folder());
        var h = Help.Get<Highway>(editor, "highway");
        editor.CursorSeconds = 2;
        Help.Mouse(h, "MouseWheel", MouseButtons.None, 10, 10, 120);
        Assert.Equal(2.125, editor.CursorSeconds, 9);       // 1/16 of a 2 s bar
        Help.Holding(Keys.Control, () => Help.Mouse(h, "MouseWheel", MouseButtons.None, 10, 10, -120));
        Assert.Equal(2.125, editor.CursorSeconds, 9);
        // Ctrl+wheel leaves the cursor alone; the expected speed reads as 1.06 times 0.85 for one
        // notch down.
        Assert.Equal(1.06 * 0.85, Help.Get<double>(h, "speed"), 9);
    }
}
