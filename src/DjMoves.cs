/*
 * Plan turns the project's notes into one time-sorted list of move events, keeping only moves the
 * `has` callback accepts. At looks a playback time up in that list to report the current move, its
 * elapsed time, and the move still fading out behind it. When no event is playing, IdleAt picks an
 * idle from the notes near that time and the last fade marker at or before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// Builds a per-song timeline of named DJ moves from the editor's notes — hit-group patterns,
// scratches, crossfader moves between fade markers, and stabs — timed 50 ms ahead of each note.
// Between moves an idle is chosen from the current fade marker (or dead air).
static class DjMoves
{
    public class Event { public double At; public string Move; }

    public static List<Event> Plan(SongEditorForm editor, Func<string, bool> has)
    {
        SongProject p = editor.Project;
        List<Event> ev = new List<Event>();
        Action<double, string> add = (bar, move) =>
        {
            // Moves the callback rejects never enter the plan, so At can never return them.
            if (has(move)) ev.Add(new Event { At = editor.BarToSeconds(bar) - 0.05, Move = move });
        };
        // Notes whose bars round to the same thousandth form one chord and give a single event.
        foreach (var grp in p.Notes.Where(n => n.Type <= SongExport.TAP_R).GroupBy(n => Math.Round(n.Bar, 3)).OrderBy(g => g.Key))
        {
            // Each chord's types map to digits, 1 for TAP_G, 2 for TAP_R and 3 for any other,
            // sorted and deduplicated, so a chord of TAP_R and TAP_G gives "button_c_rh_12".
            var types = grp.Select(n => n.Type == SongExport.TAP_G ? 1 : (n.Type == SongExport.TAP_R ? 2 : 3)).Distinct().OrderBy(x => x);
            add(grp.Key, "button_c_rh_" + string.Concat(types));
        }
        // sc flips the direction of ANY scratches for both hands in bar order: the first is up,
        // the next down, and so on; other scratch types leave it unchanged.
        int sc = 0;
        foreach (SongNote note in p.Notes.Where(n => n.Type >= SongExport.UP_G && n.Type <= SongExport.ANY_B).OrderBy(n => n.Bar))
        {
            bool lh = note.Type == SongExport.UP_G || note.Type == SongExport.DOWN_G || note.Type == SongExport.ANY_G;
            bool up = note.Type == SongExport.UP_G || note.Type == SongExport.UP_B || ((note.Type == SongExport.ANY_G || note.Type == SongExport.ANY_B) && (sc++ % 2 == 0));
            add(note.Bar, lh ? "scratch_c_lh_ld_" + (up ? "up_01" : "down_01") : "scratch_c_rh_rd_" + (up ? "up_01" : "down_01"));
        }
        // sym holds the crossfader's side, starting in the middle, so a marker that repeats the
        // current side adds no move.
        string sym = "m";
        foreach (SongNote m in SongExport.FadeMarkers(p.Notes))
        {
            string side = m.Type == SongExport.CF_LEFT ? "l" : (m.Type == SongExport.CF_RIGHT ? "r" : "m");
            if (side != sym) add(m.Bar, "xfade_c_lh_" + sym + "_to_" + side);
            sym = side;
        }
        foreach (SongNote stab in p.Notes.Where(n => n.Type == SongExport.SPIKE_L || n.Type == SongExport.SPIKE_R || n.Type == SongExport.SPIKE_C))
            add(stab.Bar, stab.Type == SongExport.SPIKE_R ? "xfade_stab_c_lh_right" : "xfade_stab_c_lh_left");
        return ev.OrderBy(e => e.At).ToList();
    }

    // move + seconds-in-move, plus the PREVIOUS move + seconds-into-it while it's still playing (fade-out).
    public static void At(List<Event> plan, SongEditorForm editor, double seconds, Func<string, double> duration,
                          out string move, out double since, out string prevMove, out double prevSince)
    {
        move = null; since = 0; prevMove = null; prevSince = 0;
        // The plan must be sorted by At, as Plan returns it, so that this index is the latest
        // event already started.
        int i = plan.FindLastIndex(e => e.At <= seconds);
        string idle = IdleAt(editor, seconds);
        // Before the first event the idle plays, and its elapsed time is the whole time so far.
        if (i < 0) { move = idle; since = seconds; return; }
        Event cur = plan[i];
        double d = duration(cur.Move);
        if (seconds - cur.At < d) { move = cur.Move; since = seconds - cur.At;
            // The previous move is still fading only if it had not finished when the current one
            // began. For example, with starts at 1.0 and 1.4 and the time at 1.5, prevSince is
            // 0.5.
            if (i > 0 && (cur.At - plan[i - 1].At) < duration(plan[i - 1].Move)) { prevMove = plan[i - 1].Move; prevSince = (cur.At - plan[i - 1].At) + since; }
            else { prevMove = idle; prevSince = seconds; }
        }
        else { move = idle; since = seconds - (cur.At + d); prevMove = cur.Move; prevSince = d; }
    }

    static string IdleAt(SongEditorForm editor, double seconds)
    {
        double bar = editor.SecondsToBar(seconds);
        SongProject p = editor.Project;
        // A time with no note of type up to ANY_B within two bars counts as dead air.
        if (!p.Notes.Any(n => n.Type <= SongExport.ANY_B && Math.Abs(n.Bar - bar) < 2)) return "idle_no_music";
        // The 1e-6 tolerance lets a marker on exactly this bar count as already passed.
        SongNote last = SongExport.FadeMarkers(p.Notes).LastOrDefault(x => x.Bar <= bar + 1e-6);
        string sym = last == null ? "m" : (last.Type == SongExport.CF_LEFT ? "l" : (last.Type == SongExport.CF_RIGHT ? "r" : "m"));
        return sym == "m" ? "button_c_rh_idle" : ("xfade_c_lh_" + sym + "_idle");
    }
}
