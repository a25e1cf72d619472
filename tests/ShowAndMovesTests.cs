/*
 * Checks the show cue catalog and the DJ move planner on editors that are never shown. ShowCatalog
 * looks up a cue key's event, variant and group, and the editor's CameraAt reads the project's
 * Show list to name the camera running at a bar. DjMoves.Plan turns the notes into timed moves,
 * asking a predicate which move names exist, and DjMoves.At picks the move playing at a moment
 * along with the one fading out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ShowCatalogTests
{
    [Fact]
    public void TheCatalogsKeysGroupsAndTheCameraLine()
    {
        var still = ShowCatalog.Find("Camera: DJ Front Still");
        Assert.Equal(0x02000025u, still.Event);
        Assert.Equal(0u, still.Variant);
        Assert.Equal(33554484u, ShowCatalog.Find("Camera: DJ Front Dolly").Variant);
        Assert.Equal(33554453u, ShowCatalog.Find("Camera: DJ Front Audience Positions").Variant);
        Assert.Equal(0x07000018u, ShowCatalog.Find("Effects: Video screens clip 0").Event);
        // A key not in the catalog gives group -1, and Find(null) gives null.
        Assert.Equal(3, ShowCatalog.Group("Crowd: Whistles"));
        Assert.Equal(-1, ShowCatalog.Group("Camera: Nowhere"));
        Assert.Null(ShowCatalog.Find(null));
        // Every key in the catalog is unique.
        Assert.Equal(ShowCatalog.All.Count, ShowCatalog.All.Select(e => e.Key).Distinct().Count());

        var editor = Program.Open(new string[0]);
        Assert.Equal("auto", editor.CameraAt(3));
        // The cues go in out of order with a light cue among them: at bar 3 the camera from bar 2
        // still runs, bar 2 itself counts as reached, and 1.9 falls back to bar 1.
        editor.Project.Show.Add(new ShowCue { Bar = 2, Cue = "Camera: Long Still" });
        editor.Project.Show.Add(new ShowCue { Bar = 1, Cue = "Camera: Mid Still" });
        editor.Project.Show.Add(new ShowCue { Bar = 2.5, Cue = "Lights: Light scene 1" });
        Assert.Equal("Long Still", editor.CameraAt(3));
        Assert.Equal("Long Still", editor.CameraAt(2));
        Assert.Equal("Mid Still", editor.CameraAt(1.9));
        Help.Get<CheckBox>(editor, "autoShowBox").Checked = false;
        // With the auto show off, a bar before any camera cue reads "the game's default" instead
        // of "auto".
        Assert.Equal("the game's default", editor.CameraAt(0.5));
    }
}

public class DjMovesTests
{
    static readonly HashSet<string> NONE = new HashSet<string>();

    static List<DjMoves.Event> Plan(SongEditorForm editor, HashSet<string> missing = null)
    {
        // A move counts as present unless it is named in missing; with none given, every move is
        // present.
        return DjMoves.Plan(editor, m => !(missing ?? NONE).Contains(m));
    }

    [Fact]
    public void TheDjsMovesComeFromTheNotes50MsEarly()
    {
        var editor = Program.Open(new string[0]);
        var notes = editor.Project.Notes;
        notes.Add(new SongNote { Bar = 1, Type = 0 }); notes.Add(new SongNote { Bar = 1.0004, Type = 1 });   // a chord
        notes.Add(new SongNote { Bar = 2, Type = 2 });
        notes.Add(new SongNote { Bar = 3, Type = 7 }); notes.Add(new SongNote { Bar = 3.5, Type = 8 }); notes.Add(new SongNote { Bar = 4, Type = 7 });
        notes.Add(new SongNote { Bar = 4.5, Type = 6 });
        notes.Add(new SongNote { Bar = 5, Type = 11 }); notes.Add(new SongNote { Bar = 5.5, Type = 11 }); notes.Add(new SongNote { Bar = 6, Type = 9 });
        notes.Add(new SongNote { Bar = 7, Type = 28 }); notes.Add(new SongNote { Bar = 7.5, Type = 29 });
        // button_c_rh_2 is reported missing, and no move by that name appears; twelve notes give
        // the nine moves below.
        var plan = Plan(editor, new HashSet<string> { "button_c_rh_2" });
        Assert.Equal(new[] { "button_c_rh_13", "scratch_c_lh_ld_up_01", "scratch_c_rh_rd_down_01", "scratch_c_lh_ld_up_01",
            "scratch_c_rh_rd_down_01", "xfade_c_lh_m_to_l", "xfade_c_lh_l_to_r", "xfade_stab_c_lh_right", "xfade_stab_c_lh_left" },
            plan.Select(e => e.Move));
        // Bar 1 is 2 s at the editor's starting tempo, so the first move starts at 1.95 s.
        Assert.Equal(2 - 0.05, plan[0].At, 9);
    }

    [Fact]
    public void AtGivesTheMoveThePreviousFadingOutAndTheIdles()
    {
        var editor = Program.Open(new string[0]);
        var notes = editor.Project.Notes;
        notes.Add(new SongNote { Bar = 1, Type = 0 });
        notes.Add(new SongNote { Bar = 1.25, Type = 1 });
        notes.Add(new SongNote { Bar = 2, Type = 11 });
        var plan = Plan(editor);
        string move, prev; double since, prevSince;
        System.Func<string, double> length = m => 1.0;
        // the second tap came 0.5 s after the first, which is still playing
        DjMoves.At(plan, editor, 2.6, length, out move, out since, out prev, out prevSince);
        Assert.Equal("button_c_rh_3", move);
        Assert.Equal(0.15, since, 9);
        Assert.Equal("button_c_rh_1", prev);
        Assert.Equal(0.65, prevSince, 9);
        // past the last move: the idle of the lane the fader is on, the move fading out
        DjMoves.At(plan, editor, 5, length, out move, out since, out prev, out prevSince);
        Assert.Equal("xfade_c_lh_l_idle", move);
        Assert.Equal("xfade_c_lh_m_to_l", prev);
        Assert.Equal(1, prevSince);
        // before any move, and far from any note: dead air
        DjMoves.At(plan, editor, 0.5, length, out move, out since, out prev, out prevSince);
        Assert.Equal("button_c_rh_idle", move);
        DjMoves.At(plan, editor, 20, length, out move, out since, out prev, out prevSince);
        Assert.Equal("idle_no_music", move);
    }
}
