/*
 * Draws a perspective note highway for the song editor into an ARGB int buffer with a software
 * triangle rasterizer, blits it to the control, and turns mouse clicks back into lane-and-time
 * edits. OnPaint runs Fit and BuildFades first, since projection and lane positions depend on the
 * screen mapping and the sorted fade markers. It then layers bed, record, section notes, lanes,
 * plinths, beat markers, flashes, catcher panel, gems and fade arrows through Quad and Tri, then
 * Bloom. All drawing shares frame, fw/fh, scale/offsets, lift and speed. Hit and OnMouseDown
 * reverse the projection to place or delete notes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>The 3D note highway of the song editor: the game's camera, three lanes, art from the
/// game's own textures and a bloom pass. Notes and markers scroll with the song cursor.</summary>
class Highway : Control
{
    // The game's camera.
    private static readonly double[] M = {
        0.876713, 0, 0, 0, -0.00987326, 0.529076, 0.731354, 0.731354,
        -0.00920696, -1.63775, 0.681999, 0.681998, 3.5096, -0.444031, 0.391208, 0.491208 };

    /// <summary>
    /// CATCH_Y is the world y where the cursor time sits, because TimeToY(Now) returns exactly
    /// CATCH_Y. RED_X is the fixed x of the middle lane, and LANE_GAP is how far the side lanes sit
    /// from it when not swung out.
    /// </summary>
    private const double CATCH_Y = 0.0794, RED_X = -4.0108, LANE_GAP = 0.0867, SWING = 0.054;
    private const double STEP_FROM = -0.04, STEP_LEN = 0.0931, CROSS_LEN = 0.16;
    private static readonly Color GREEN = Color.FromArgb(51, 178, 51);
    private static readonly Color RED = Color.FromArgb(216, 38, 38);
    private static readonly Color BLUE = Color.FromArgb(63, 140, 191);
    /// <summary>
    /// Indexed by lane number everywhere: 0 is green, 1 red, 2 blue.
    /// </summary>
    private static readonly Color[] LANE_COLOURS = { GREEN, RED, BLUE };
    private readonly SongEditorForm editor;
    /// <summary>
    /// World y units per second of song time, so a note one second ahead is drawn speed units
    /// further along. Several art offsets scale by speed / 1.06 to keep their default proportions.
    /// The mouse wheel clamps it to 0.3..4, so it is never zero.
    /// </summary>
    private double speed = 1.06;
    private Tex spikeSheet;

    // The catcher panel mesh: per quad the lane, then x, y, u, v for each of its four corners.
    private static readonly float[] CATCHERS = {
        0f, -0.0996f, 0.0417f, 30f, 383.5f, -0.0602f, 0.0417f, 94f, 383.5f, -0.061f, 0.0028f, 94f, 324.2f, -0.1005f, 0.0028f, 30f, 324.2f,
        0f, -0.1005f, 0.0028f, 30f, 324.2f, -0.061f, 0.0028f, 94f, 324.2f, -0.0616f, -0.0416f, 94f, 256.5f, -0.1011f, -0.0416f, 30f, 256.5f,
        0f, -0.0602f, 0.0417f, 98f, 383.5f, 0.0008f, 0.0417f, 222f, 383.5f, -0f, 0.0028f, 222f, 324.2f, -0.061f, 0.0028f, 98f, 324.2f,
        0f, -0.061f, 0.0028f, 98f, 324.2f, -0f, 0.0028f, 222f, 324.2f, -0.0006f, -0.0416f, 222f, 256.5f, -0.0616f, -0.0416f, 98f, 256.5f,
        0f, 0.0008f, 0.0417f, 226f, 383.5f, 0.0418f, 0.0417f, 290f, 383.5f, 0.041f, 0.0028f, 290f, 324.2f, -0f, 0.0028f, 226f, 324.2f,
        0f, -0f, 0.0028f, 226f, 324.2f, 0.041f, 0.0028f, 290f, 324.2f, 0.0404f, -0.0416f, 290f, 256.5f, -0.0006f, -0.0416f, 226f, 256.5f,
        0f, -0.0412f, 0.0417f, 131f, 511.5f, 0.0428f, 0.0417f, 255f, 511.5f, 0.0414f, -0.0416f, 255f, 384.5f, -0.0426f, -0.0416f, 131f, 384.5f,
        0f, -0.0214f, -0.0208f, 415f, 482.5f, 0.0206f, -0.0208f, 481f, 482.5f, 0.0213f, 0.0208f, 481f, 413.5f, -0.0207f, 0.0208f, 415f, 413.5f,
        0f, -0.1005f, 0.0028f, 30f, 255.5f, -0.061f, 0.0028f, 94f, 255.5f, -0.0616f, -0.0416f, 94f, 178.8f, -0.1011f, -0.0416f, 30f, 178.8f,
        0f, -0.1011f, -0.0416f, 30f, 178.8f, -0.0616f, -0.0416f, 94f, 178.8f, -0.0616f, -0.0476f, 94f, 168.5f, -0.1011f, -0.0476f, 30f, 168.5f,
        0f, -0.061f, 0.0028f, 98f, 255.5f, -0f, 0.0028f, 222f, 255.5f, -0.0006f, -0.0416f, 222f, 178.8f, -0.0616f, -0.0416f, 98f, 178.8f,
        0f, -0.0616f, -0.0416f, 98f, 178.8f, -0.0006f, -0.0416f, 222f, 178.8f, -0.0006f, -0.0476f, 222f, 168.5f, -0.0616f, -0.0476f, 98f, 168.5f,
        0f, -0f, 0.0028f, 226f, 255.5f, 0.041f, 0.0028f, 290f, 255.5f, 0.0404f, -0.0416f, 290f, 178.8f, -0.0006f, -0.0416f, 226f, 178.8f,
        0f, -0.0006f, -0.0416f, 226f, 178.8f, 0.0404f, -0.0416f, 290f, 178.8f, 0.0404f, -0.0476f, 290f, 168.5f, -0.0006f, -0.0476f, 226f, 168.5f,
        1f, -0.0377f, 0.0417f, 2f, 159.5f, 0.0393f, 0.0417f, 126f, 159.5f, 0.0385f, 0.0028f, 126f, 100.2f, -0.0385f, 0.0028f, 2f, 100.2f,
        1f, -0.0385f, 0.0028f, 2f, 100.2f, 0.0385f, 0.0028f, 126f, 100.2f, 0.0379f, -0.0416f, 126f, 32.5f, -0.0391f, -0.0416f, 2f, 32.5f,
        1f, -0.0412f, 0.0417f, 131f, 511.5f, 0.0428f, 0.0417f, 255f, 511.5f, 0.0414f, -0.0416f, 255f, 384.5f, -0.0426f, -0.0416f, 131f, 384.5f,
        1f, -0.0213f, -0.0208f, 351f, 482.5f, 0.0206f, -0.0208f, 417f, 482.5f, 0.0213f, 0.0208f, 417f, 413.5f, -0.0207f, 0.0208f, 351f, 413.5f,
        1f, -0.0385f, 0.0028f, 258f, 101.5f, 0.0385f, 0.0028f, 382f, 101.5f, 0.0379f, -0.0416f, 382f, 24.8f, -0.0391f, -0.0416f, 258f, 24.8f,
        1f, -0.0391f, -0.0416f, 258f, 24.8f, 0.0379f, -0.0416f, 382f, 24.8f, 0.0379f, -0.0476f, 382f, 14.5f, -0.0391f, -0.0476f, 258f, 14.5f,
        2f, -0.0402f, 0.0417f, 318f, 383.5f, 0.0008f, 0.0417f, 382f, 383.5f, 0f, 0.0028f, 382f, 324.2f, -0.041f, 0.0028f, 318f, 324.2f,
        2f, -0.041f, 0.0028f, 318f, 324.2f, 0f, 0.0028f, 382f, 324.2f, -0.0005f, -0.0416f, 382f, 256.5f, -0.0415f, -0.0416f, 318f, 256.5f,
        2f, 0.0008f, 0.0417f, 386f, 383.5f, 0.0618f, 0.0417f, 510f, 383.5f, 0.061f, 0.0028f, 510f, 324.2f, 0f, 0.0028f, 386f, 324.2f,
        2f, 0f, 0.0028f, 386f, 324.2f, 0.061f, 0.0028f, 510f, 324.2f, 0.0605f, -0.0416f, 510f, 256.5f, -0.0005f, -0.0416f, 386f, 256.5f,
        2f, 0.0618f, 0.0417f, 514f, 383.5f, 0.1013f, 0.0417f, 578f, 383.5f, 0.1005f, 0.0028f, 578f, 324.2f, 0.061f, 0.0028f, 514f, 324.2f,
        2f, 0.061f, 0.0028f, 514f, 324.2f, 0.1005f, 0.0028f, 578f, 324.2f, 0.1f, -0.0416f, 578f, 256.5f, 0.0605f, -0.0416f, 514f, 256.5f,
        2f, -0.0412f, 0.0417f, 131f, 511.5f, 0.0428f, 0.0417f, 255f, 511.5f, 0.0414f, -0.0416f, 255f, 384.5f, -0.0426f, -0.0416f, 131f, 384.5f,
        2f, -0.0213f, -0.0215f, 286.5f, 482.5f, 0.0207f, -0.0215f, 352.5f, 482.5f, 0.0213f, 0.0201f, 352.5f, 413.5f, -0.0206f, 0.0201f, 286.5f, 413.5f,
        2f, -0.041f, 0.0028f, 318f, 255.5f, 0f, 0.0028f, 382f, 255.5f, -0.0005f, -0.0416f, 382f, 178.8f, -0.0415f, -0.0416f, 318f, 178.8f,
        2f, -0.0415f, -0.0416f, 318f, 178.8f, -0.0005f, -0.0416f, 382f, 178.8f, -0.0006f, -0.0476f, 382f, 168.5f, -0.0416f, -0.0476f, 318f, 168.5f,
        2f, 0f, 0.0028f, 386f, 255.5f, 0.061f, 0.0028f, 510f, 255.5f, 0.0605f, -0.0416f, 510f, 178.8f, -0.0005f, -0.0416f, 386f, 178.8f,
        2f, -0.0005f, -0.0416f, 386f, 178.8f, 0.0605f, -0.0416f, 510f, 178.8f, 0.0604f, -0.0476f, 510f, 168.5f, -0.0006f, -0.0476f, 386f, 168.5f,
        2f, 0.061f, 0.0028f, 514f, 255.5f, 0.1005f, 0.0028f, 578f, 255.5f, 0.1f, -0.0416f, 578f, 178.8f, 0.0605f, -0.0416f, 514f, 178.8f,
        2f, 0.0605f, -0.0416f, 514f, 178.8f, 0.1f, -0.0416f, 578f, 178.8f, 0.0999f, -0.0476f, 578f, 168.5f, 0.0604f, -0.0476f, 514f, 168.5f
    };

    /// <summary>
    /// Sets up a double-buffered, focusable control whose background matches the colour the frame
    /// is cleared to.
    /// </summary>
    public Highway(SongEditorForm editor)
    {
        this.editor = editor;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(14, 14, 16);
        // Needed so OnMouseDown's Focus call can take focus and the control can receive keys such
        // as Space.
        SetStyle(ControlStyles.Selectable, true);
    }

    private double Now { get { return this.editor.CursorSeconds; } }
    /// <summary>
    /// Linear map from time to world y. For example, with speed 1.06 a note one second after the
    /// cursor lands at 0.0794 + 1.06 = 1.1394. YToTime is its exact inverse, which is safe to
    /// divide by because speed is never zero.
    /// </summary>
    private double TimeToY(double seconds) { return CATCH_Y + (seconds - Now) * this.speed; }
    private double YToTime(double y) { return Now + (y - CATCH_Y) / this.speed; }

    // The fade markers, sorted by time, which move the side lanes in and out.
    private List<double> fadeTimes = new List<double>();
    /// <summary>
    /// Kept parallel to fadeTimes: entry i holds the side value of the marker at fadeTimes[i].
    /// </summary>
    private List<int> fadeSides = new List<int>();
    private const double SWING_W = 0.06; // how far a side lane moves out
    /// <summary>
    /// Rebuilds both lists from the project on every paint and hit test, converting marker bars to
    /// seconds. The sort by time is what makes the BinarySearch in OutAt and ButtonOut valid.
    /// </summary>
    private void BuildFades()
    {
        var markers = new List<KeyValuePair<double, int>>();
        foreach (var m in SongExport.FadeMarkers(this.editor.Project.Notes))
            markers.Add(new KeyValuePair<double, int>(this.editor.BarToSeconds(m.Bar), m.Type));
        markers.Sort((a, b) => a.Key.CompareTo(b.Key));
        fadeTimes.Clear(); fadeSides.Clear();
        foreach (var m in markers) { fadeTimes.Add(m.Key); fadeSides.Add(m.Value); }
    }
    /// <summary>
    /// Returns 1 when a side lane is swung out at the given time, otherwise 0. Green is out after a
    /// left marker, and any other lane is out only after a right marker. Before the first marker
    /// the centre side is assumed, so both side lanes are in.
    /// </summary>
    private double OutAt(int lane, double seconds)
    {
        // BinarySearch returns the complement of the insertion point on a miss, so ~i - 1 is the
        // last marker before the time. For markers at 10 s and 20 s, a search for 15 s gives ~1,
        // so i = 0. An exact hit counts the marker as already in effect.
        int i = this.fadeTimes.BinarySearch(seconds); if (i < 0) i = ~i - 1;
        int side = i >= 0 ? this.fadeSides[i] : SongExport.CF_CENTRE;
        return lane == 0 ? (side == SongExport.CF_LEFT ? 1.0 : 0.0) : (side == SongExport.CF_RIGHT ? 1.0 : 0.0);
    }

    /// <summary>
    /// Red stays at RED_X. A side lane sits LANE_GAP from it, plus SWING_W when OutAt says it is
    /// out. Example: green while out is at -4.0108 - (0.0867 + 0.06) = -4.1575.
    /// </summary>
    private double LaneX(int lane, double bar)
    {
        if (lane == 1) return RED_X;
        return RED_X + (lane == 0 ? -1 : 1) * (LANE_GAP + SWING_W * OutAt(lane, this.editor.BarToSeconds(bar)));
    }
    // How far a side lane's button is out right now: eased after a fade marker, and pushed
    // out around the lane's own fade notes.
    private double ButtonOut(int lane)
    {
        double now = Now, o = OutAt(lane, now);
        // Finds the last marker at or before the cursor, the same way OutAt does.
        int i = this.fadeTimes.BinarySearch(now); if (i < 0) i = ~i - 1;
        // Within 0.06 s after a marker, the button eases instead of jumping. SWING_W is reused
        // here as a duration in seconds.
        if (i >= 0 && now - this.fadeTimes[i] < SWING_W)
        {
            // Sampling just before the marker gives the state the lane is leaving.
            double from = OutAt(lane, this.fadeTimes[i] - 1e-6);
            double t = (now - this.fadeTimes[i]) / SWING_W;
            // Smoothstep t²(3 - 2t) from the old state to the new one. At t = 0.5 it is exactly
            // halfway.
            o = from + (o - from) * t * t * (3 - 2 * t);
        }
        foreach (var n in this.editor.Project.Notes)
        {
            // Only the lane's own fade note type counts: SPIKE_L for green and SPIKE_R for blue.
            // Every other note, and every note for the red lane, is skipped.
            if ((lane == 0 && n.Type != SongExport.SPIKE_L) || (lane == 2 && n.Type != SongExport.SPIKE_R)) continue;
            // A fade note spans a sixteenth of a bar from its start.
            double t0 = this.editor.BarToSeconds(n.Bar), t1 = this.editor.BarToSeconds(n.Bar + 0.0625);
            if (now < t0 - 0.02 || now > t1 + 0.02) continue;
            // k ramps from 0 to 1 over the 0.02 s before t0, stays at 1 through t1, then falls
            // back over 0.02 s. At now = t0 - 0.01, k is 0.5. The larger of k and the marker
            // easing wins.
            double k = Math.Min(1, Math.Min(now - (t0 - 0.02), t1 + 0.02 - now) / 0.02);
            if (k > o) o = k;
        }
        return o;
    }
    /// <summary>
    /// Draws one lane from yFrom to yTo. Straight strips follow the swung lane position, and
    /// wherever a side lane changes state at a fade marker, a three-segment crossover piece is
    /// drawn at both the old and the new x. The red lane never swings, so it is a single strip.
    /// </summary>
    private void DrawLane(Tex streams, int lane, double near, double far, double yFrom, double yTo, double uA, double uB)
    {
        Color c = LANE_COLOURS[lane];
        double side = lane == 0 ? -1 : 1;
        var pts = new List<Tuple<double, double, double, bool>>();
        if (lane != 1)
        {
            for (int i = 0; i < this.fadeTimes.Count; i++)
            {
                // Probing just before and after each marker finds the markers where this lane
                // actually changes. Markers that leave it unchanged add no crossover.
                double a = OutAt(lane, this.fadeTimes[i] - 1e-6), b = OutAt(lane, this.fadeTimes[i] + 1e-6);
                if (a != b) pts.Add(Tuple.Create(this.fadeTimes[i], a, b, false));
            }
            pts.Sort((x, y) => x.Item1.CompareTo(y.Item1));
        }
        double from = yFrom, d = 0.03;
        foreach (var pt in pts)
        {
            // The piece spans 0.0813 × speed/1.06 in y starting here, so backing off by about half
            // of that centres it on the marker's y.
            double py = TimeToY(pt.Item1) - 0.0407 * this.speed / 1.06;
            // Pieces wholly below the visible start are skipped. Because the points are sorted by
            // time and y grows with time, the first piece beyond yTo ends the loop.
            if (py + 0.1 < yFrom) continue;
            if (py > yTo) break;
            double x0 = RED_X + side * (LANE_GAP + SWING_W * pt.Item2), x1 = RED_X + side * (LANE_GAP + SWING_W * pt.Item3);
            // When the new x is left of the old one, the u range of the piece is swapped,
            // mirroring the crossover art horizontally.
            bool opening = x1 < x0;
            double sc = this.speed / 1.06;
            // Fills the straight lane from the end of the previous piece up to this one. Under
            // Blend.Lane, Tri clamps v into the texture instead of wrapping it.
            if (py > from) LaneStrip(streams, c, Blend.Lane, near, far, lane, from, py, SWING_W, uA, uB, -(10.06 - 4), 0);
            double uC0 = opening ? 0.0625 : 0, uC1 = opening ? 0 : 0.0625;
            // Segment boundaries along the piece in default-speed units. The v row at the old x
            // runs from 1 down to 0.5, while at the new x it runs from 0.5 up to 1, so the two
            // columns are mirror images.
            double[] ys = { 0, 0.0366, 0.0449, 0.0813 };
            double[] h = { 1, 0.775, 0.725, 0.5 };
            double[] h2 = { 0.5, 0.725, 0.775, 1 };
            for (int j = 0; j < 3; j++)
            {
                Quad(streams, c, Blend.Lane, near, far, x0 - d, py + ys[j] * sc, uC0, h[j], x0 + d, py + ys[j] * sc, uC1, h[j], x0 + d, py + ys[j + 1] * sc, uC1, h[j + 1], x0 - d, py + ys[j + 1] * sc, uC0, h[j + 1]);
                Quad(streams, c, Blend.Lane, near, far, x1 - d, py + ys[j] * sc, uC1, h2[j], x1 + d, py + ys[j] * sc, uC0, h2[j], x1 + d, py + ys[j + 1] * sc, uC0, h2[j + 1], x1 - d, py + ys[j + 1] * sc, uC1, h2[j + 1]);
            }
            // The next straight strip resumes where this piece ends, so the two never overlap.
            from = py + 0.0813 * sc;
        }
        // The remainder after the last piece, or the whole lane when there are no state changes.
        if (from < yTo) LaneStrip(streams, c, Blend.Lane, near, far, lane, from, yTo, SWING_W, uA, uB, -(10.06 - 4), 0);
    }
    // The deck slots: green left of red, blue right of it, by the lane gap.
    private double DeckX(int lane, double y)
    {
        // Ignores y and fade markers, so the bed, record and beat markers keep a fixed width while
        // the lanes swing.
        return RED_X + (lane == 2 ? 1 : lane == 0 ? -1 : 0) * LANE_GAP;
    }
    // The lane's position at any height, following the fade markers at that time.
    private double LaneXAtY(int lane, double y)
    {
        // Converts a height back through time to bar, so a lane drawn along y bends exactly where
        // fade markers fall. The result depends on the current cursor and speed.
        return LaneX(lane, this.editor.SecondsToBar(YToTime(y)));
    }
    /// <summary>
    /// A 680 × 470 window of the game's 1280 × 720 frame, with its corner at (291, 250), is what
    /// Fit scales to fill the control.
    /// </summary>
    private const double VIEW_X = 291, VIEW_Y = 250, VIEW_W = 680, VIEW_H = 470; // the visible part of the game's frame
    private double scale, offX, offY;
    /// <summary>
    /// Used as z in Project. Only the gem drawer sets it, and it resets it to 0 after each layer.
    /// </summary>
    private double lift; // depth offset while a gem layer is drawn
    /// <summary>
    /// Packed ARGB pixels, fw × fh, row-major. Tri blends into it and Bloom edits it in place.
    /// </summary>
    private int[] frame;
    private int fw, fh;
    /// <summary>
    /// Scales the view window uniformly to fit the control and centres it, letterboxing the other
    /// axis. Example: a 1360 × 940 control gives scale 2 and offX = 0 - 291 × 2 = -582, so frame x
    /// 291 lands on pixel 0.
    /// </summary>
    private void Fit()
    {
        scale = Math.Min(Width / VIEW_W, Height / VIEW_H);
        offX = (Width - VIEW_W * scale) / 2 - VIEW_X * scale;
        offY = (Height - VIEW_H * scale) / 2 - VIEW_Y * scale;
    }
    // World x/y (at the current lift) to pixels on the 1280x720 frame; false behind the camera.
    private bool Project(double x, double y, out double sx, out double sy, out double iw)
    {
        double z = lift;
        double cx = x * M[0] + y * M[4] + z * M[8] + M[12];
        double cy = x * M[1] + y * M[5] + z * M[9] + M[13];
        double cw = x * M[3] + y * M[7] + z * M[11] + M[15];
        sx = sy = iw = 0;
        // A w below 0.02 is at or behind the camera plane. The caller drops the point rather than
        // dividing by a tiny or negative w.
        if (cw < 0.02) return false;
        iw = 1 / cw;
        sx = (cx * iw * 0.5 + 0.5) * 1280.0 * this.scale + this.offX;
        sy = (0.5 - cy * iw * 0.5) * 720.0 * this.scale + this.offY;
        return true;
    }
    // Pixel -> world x/y on the ground plane, for placing notes by click.
    private bool Unproject(double sx, double sy, out double x, out double y)
    {
        double cx = ((sx - this.offX) / this.scale / 1280.0 - 0.5) * 2;
        double cy = (0.5 - (sy - this.offY) / this.scale / 720.0) * 2;
        // Invert [x y 1] * M = [cx cy cw] for the ground plane (z = 0).
        double a = M[0] - cx * M[3], b = M[4] - cx * M[7], c = cx * M[15] - M[12];
        // From cx × cw = x·M0 + y·M4 + M12 and cw = x·M3 + y·M7 + M15 come two linear equations in
        // x and y. a, b and c form the first and d, e and f the second. Cramer's rule then solves
        // them.
        double d = M[1] - cy * M[3], e = M[5] - cy * M[7], f = cy * M[15] - M[13];
        double det = a * e - d * b;
        x = y = 0;
        // A near-zero determinant means the ray runs almost parallel to the ground, and no point
        // is returned.
        if (Math.Abs(det) < 1e-9) return false;
        x = (c * e - f * b) / det;
        y = (a * f - d * c) / det;
        return true;
    }
    /// <summary>
    /// Px holds ARGB texels, W × H row-major. A default Tex has a null Px, which every draw path
    /// treats as missing art.
    /// </summary>
    private struct Tex { public int[] Px; public int W, H; }
    /// <summary>
    /// Returns an empty Tex when the art is not found. Callers then draw untextured fallbacks, or
    /// Tri treats every texel as white.
    /// </summary>
    private static Tex TexOf(string name)
    {
        Tex t = new Tex();
        var bmp = GameArt.Get(name);
        if (bmp == null) return t;
        t.W = bmp.Width; t.H = bmp.Height;
        t.Px = GameArt.Pixels(name);
        return t;
    }

    // Distance fade: full at near, zero at far, eased between.
    private static double Fade(double y, double near, double far)
    {
        double k = Math.Max(0, Math.Min(1, (y - far) / (near - far)));
        return k * k * (3 - 2 * k);
    }
    // A quad's four corners with their texture coordinates, drawn as two triangles.
    private void Quad(Tex tex, Color tint, Blend blend, double near, double far,
        double x0, double y0, double u0, double v0, double x1, double y1, double u1, double v1,
        double x2, double y2, double u2, double v2, double x3, double y3, double u3, double v3)
    {
        // Splits along the 0–2 diagonal, so the four corners must be given in order around the
        // quad.
        Tri(tex, tint, blend, near, far, x0, y0, u0, v0, x1, y1, u1, v1, x2, y2, u2, v2);
        Tri(tex, tint, blend, near, far, x0, y0, u0, v0, x2, y2, u2, v2, x3, y3, u3, v3);
    }
    // Filled triangle with perspective-correct texture coordinates, blended into the frame.
    // Without a texture every texel is white.
    private void Tri(Tex tex, Color tint, Blend blend, double near, double far,
        double xa, double ya, double ua, double va, double xb, double yb, double ub, double vb,
        double xc, double yc, double uc, double vc)
    {
        double ax, ay, aw, bx, by, bw, cx, cy, cw;
        // If any corner fails to project, the whole triangle is dropped. There is no clipping
        // against the camera plane.
        if (!Project(xa, ya, out ax, out ay, out aw) || !Project(xb, yb, out bx, out by, out bw)
            || !Project(xc, yc, out cx, out cy, out cw)) return;
        // Bounding box of the projected corners, clamped to the frame, so only pixels inside the
        // buffer are tested.
        int x0 = Math.Max(0, (int) Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
        int x1 = Math.Min(this.fw - 1, (int) Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
        int y0 = Math.Max(0, (int) Math.Floor(Math.Min(ay, Math.Min(by, cy))));
        int y1 = Math.Min(this.fh - 1, (int) Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
        // Twice the signed screen area. Dividing the edge functions by it makes the weights
        // positive inside for either winding, and degenerate triangles are skipped.
        double d = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
        if (Math.Abs(d) < 1e-6 || x0 > x1 || y0 > y1) return;
        double tr = tint.R / 255.0, tg = tint.G / 255.0, tb = tint.B / 255.0, ta = tint.A / 255.0;
        for (int py = y0; py <= y1; py++)
        {
            double fy = py + 0.5;
            for (int px = x0; px <= x1; px++)
            {
                double fx = px + 0.5;
                // Barycentric weights at the pixel centre, with a small tolerance so shared edges
                // between the two halves of a quad leave no gaps.
                double w0 = ((bx - fx) * (cy - fy) - (cx - fx) * (by - fy)) / d;
                double w1 = ((cx - fx) * (ay - fy) - (ax - fx) * (cy - fy)) / d;
                double w2 = 1 - w0 - w1;
                if (w0 < -1e-6 || w1 < -1e-6 || w2 < -1e-6) continue;
                // Attributes are interpolated as value × 1/w and divided by interpolated 1/w. This
                // is the perspective-correct form, applied to u, v and the world y used for
                // fading.
                double iw = w0 * aw + w1 * bw + w2 * cw;
                double u = (w0 * ua * aw + w1 * ub * bw + w2 * uc * cw) / iw;
                double v = (w0 * va * aw + w1 * vb * bw + w2 * vc * cw) / iw;
                double sy = (w0 * ya * aw + w1 * yb * bw + w2 * yc * cw) / iw;
                double f = Fade(sy, near, far);
                if (f <= 0) continue;
                double sr, sg, sb, sa;
                if (tex.Px != null)
                {
                    int tx = (int) Math.Floor(u * tex.W), ty = (int) Math.Floor(v * tex.H);
                    // u always wraps. v is clamped for lane art so strips do not repeat along
                    // their length, and wraps for the other blends.
                    tx %= tex.W; if (tx < 0) tx += tex.W;
                    if (blend == Blend.Lane) ty = Math.Max(0, Math.Min(tex.H - 1, ty));
                    else { ty %= tex.H; if (ty < 0) ty += tex.H; }
                    int t = tex.Px[ty * tex.W + tx];
                    sa = ((t >> 24) & 0xff) / 255.0; sr = ((t >> 16) & 0xff) / 255.0;
                    sg = ((t >> 8) & 0xff) / 255.0; sb = (t & 0xff) / 255.0;
                }
                else { sr = sg = sb = sa = 1; }
                int idx = py * this.fw + px;
                int o = this.frame[idx];
                double dr = ((o >> 16) & 0xff) / 255.0, dg = ((o >> 8) & 0xff) / 255.0;
                double db = (o & 0xff) / 255.0, da = ((o >> 24) & 0xff) / 255.0;
                if (blend == Blend.Lane)
                {
                    // Lane art: the red channel is added in the tint, the green channel in a
                    // lightened tint; mid greens are dimmed.
                    double k = Math.Max(0, Math.Min(1, (sg - 0.12) / 0.15)) * Math.Max(0, Math.Min(1, (0.55 - sg) / 0.2));
                    double cr = sr * (1 - 0.85 * k), cg = sg * (1 - 0.85 * k);
                    double ea = f * ta;
                    // A tint halfway to white, used for the green channel's contribution.
                    double pr = (tr + 1) / 2, pg = (tg + 1) / 2, pb = (tb + 1) / 2;
                    dr += (tr * cr + pr * cg) * ea; dg += (tg * cr + pg * cg) * ea; db += (tb * cr + pb * cg) * ea;
                    da = Math.Max(da, Math.Min(1, (cr + cg) * ea));
                }
                else if (blend == Blend.AddGrey)
                {
                    // Adds the texel's luminance in the tint colour. The frame's alpha is left
                    // unchanged.
                    double a = ta * f * (0.3 * sr + 0.59 * sg + 0.11 * sb);
                    dr += tr * a; dg += tg * a; db += tb * a;
                }
                else if (blend == Blend.Add)
                {
                    // Additive blend weighted by texel alpha, tint alpha and distance fade. The
                    // alpha keeps the larger value.
                    double a = sa * ta * f;
                    dr += sr * tr * a; dg += sg * tg * a; db += sb * tb * a;
                    da = Math.Max(da, a);
                }
                else
                {
                    // Standard over blending: each channel moves toward the tinted texel by the
                    // combined alpha.
                    double a = sa * ta * f;
                    dr += (sr * tr - dr) * a; dg += (sg * tg - dg) * a; db += (sb * tb - db) * a; da += (1 - da) * a;
                }
                // Channels are capped at 1 before packing, so additive layers saturate instead of
                // overflowing into neighbouring bytes.
                this.frame[idx] = ((int) (Math.Min(1, da) * 255) << 24) | ((int) (Math.Min(1, dr) * 255) << 16) | ((int) (Math.Min(1, dg) * 255) << 8) | (int) (Math.Min(1, db) * 255);
            }
        }
    }
    /// <summary>
    /// Alpha is the fallback branch in Tri. Add, Lane and AddGrey each have their own branch there.
    /// </summary>
    private enum Blend { Alpha, Add, Lane, AddGrey }

    // Quads across a lane's strip between two heights, each vertex at the right side.
    private void LaneStrip(Tex tex, Color tint, Blend blend, double near, double far,
        int lane, double y0, double y1, double w, double ua, double ub, double vPerY, double vStart)
    {
        int n = Math.Max(4, (int) Math.Ceiling((y1 - y0) / 0.01));
        for (int i = 0; i < n; i++)
        {
            double a = y0 + (y1 - y0) * i / n, b = y0 + (y1 - y0) * (i + 1) / n;
            double ca = LaneXAtY(lane, a), cb = LaneXAtY(lane, b);
            double v0 = vStart + (a - y0) * vPerY, v1 = vStart + (b - y0) * vPerY;
            Quad(tex, tint, blend, near, far, ca - w / 2, a, ua, v0, ca + w / 2, a, ub, v0, cb + w / 2, b, ub, v1, cb - w / 2, b, ua, v1);
        }
    }
    // A plinth with its ends anchored: a cap at each end and the middle tiled between them
    // at its own pitch.
    private void PlinthStrip(Tex tex, Color tint, double near, double far, int lane,
        double y0, double y1, double w, double u0, double u1,
        double capV0, double capV1, double capLen, double tileV0, double tileV1, double tileLen)
    {
        // Without the sheet, a flat strip is drawn in the tint, since Tri treats each texel as
        // white.
        if (tex.Px == null) { LaneStrip(tex, tint, Blend.Alpha, near, far, lane, y0, y1, w, 0, 1, 0, 0); return; }
        double h = tex.H;
        // Caps are limited to half the length, so on short plinths they meet in the middle instead
        // of overlapping.
        double cap = Math.Min(capLen, (y1 - y0) / 2);
        // Draws one band in four slices that follow the lane. Its v values are texel rows divided
        // by the sheet height.
        Action<double, double, double, double> band = (ya, yb, va, vb) =>
        {
            const int n = 4;
            for (int i = 0; i < n; i++)
            {
                double a = ya + (yb - ya) * i / n, b = ya + (yb - ya) * (i + 1) / n;
                double ca = LaneXAtY(lane, a), cb = LaneXAtY(lane, b);
                double v0 = (va + (vb - va) * i / n) / h, v1 = (va + (vb - va) * (i + 1) / n) / h;
                Quad(tex, tint, Blend.Alpha, near, far, ca - w / 2, a, u0, v0, ca + w / 2, a, u1, v0, cb + w / 2, b, u1, v1, cb - w / 2, b, u0, v1);
            }
        };
        // The far end reuses the cap rows in reverse, mirroring the start cap.
        band(y0, y0 + cap, capV0, capV1);
        for (double y = y0 + cap; y < y1 - cap - 1e-6; y += tileLen)
        {
            // The last tile may be shorter than tileLen, and it then maps only that fraction of
            // the tile rows instead of stretching them. With half a tile left, v stops halfway
            // between tileV0 and tileV1.
            double tv = tileV0 + (tileV1 - tileV0) * Math.Min(1, (y1 - cap - y) / tileLen);
            band(y, Math.Min(y + tileLen, y1 - cap), tileV0, tv);
        }
        band(y1 - cap, y1, capV1, capV0);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Tiny sizes are skipped, which also keeps Fit's scale and the buffer size positive.
        if (this.Width < 8 || this.Height < 8) return;
        Fit();
        BuildFades();
        this.fw = this.Width; this.fh = this.Height;
        // The buffer is reused until the size changes. Clearing it to opaque 0x0E0E10 matches the
        // control's BackColor.
        if (frame == null || frame.Length != fw * fh) frame = new int[fw * fh];
        for (int i = 0; i < frame.Length; i++) frame[i] = unchecked((int) 0xFF0E0E10);
        SongProject project = this.editor.Project;
        // ---- The game's art ----
        Tex streams = TexOf("dj2streams");
        Tex ring = TexOf("djh2_bar_markers");
        Tex panel = TexOf("hud_2d_catchers");
        Tex gems = TexOf("hud_djh2_gems");
        Tex plinthsTex = TexOf("dj2_heldnote_plinths");
        Tex plinths = TexOf("dj2plinths");
        Tex bases = TexOf("hud_fss_bases");
        Tex squares = TexOf("hud_fss_scratch_bases");
        Tex euphoria = TexOf("djh2_euphoria_filaments");
        // The art is fetched again on every paint.
        this.spikeSheet = TexOf("dj2specialxfades");
        Tex record = TexOf("djh2_record_grooves");
        Tex blank = new Tex();
        // The time window matching the world y range -0.13..1.72 that every strip below is clamped
        // to.
        double tMin = YToTime(-0.13), tMax = YToTime(1.72);
        // The dark bed under the lanes, with soft edges.
        for (int q = 0; q < 46; q++)
        {
            // 46 slices along the bed. Each slice gets an opaque core and a translucent 0.004-wide
            // lip on each side. Near 1.4668 and far 1.7147 let the bed fade out later than the
            // notes.
            double ya = -0.13 + 1.85 * q / 46, yb = -0.13 + 1.85 * (q + 1) / 46;
            double la = DeckX(0, ya) - 0.132, ra = DeckX(2, ya) + 0.132;
            double lb = DeckX(0, yb) - 0.132, rb = DeckX(2, yb) + 0.132;
            Quad(blank, Color.FromArgb(255, 4, 4, 5), Blend.Alpha, 1.4668, 1.7147, la, ya, 0, 0, ra, ya, 0, 0, rb, yb, 0, 0, lb, yb, 0, 0);
            Quad(blank, Color.FromArgb(110, 4, 4, 5), Blend.Alpha, 1.4668, 1.7147, la - 0.004, ya, 0, 0, la, ya, 0, 0, lb, yb, 0, 0, lb - 0.004, yb, 0, 0);
            Quad(blank, Color.FromArgb(110, 4, 4, 5), Blend.Alpha, 1.4668, 1.7147, ra, ya, 0, 0, ra + 0.004, ya, 0, 0, rb + 0.004, yb, 0, 0, rb, yb, 0, 0);
        }
        // The grooved record behind the lanes.
        if (record.Px != null)
        {
            for (int i = 0; i < 12; i++)
            {
                // 12 bands of 0.0707 starting at 0.078. Band i maps rows i/12 to (i+1)/12 of the
                // groove art, with u running right to left across the highway.
                double y = 0.078 + 0.0707 * i, yb = y + 0.0707;
                double x0a = DeckX(0, y) - 0.132, x1a = DeckX(2, y) + 0.132;
                double x0b = DeckX(0, yb) - 0.132, x1b = DeckX(2, yb) + 0.132;
                Quad(record, Color.FromArgb(120, 200, 205, 215), Blend.AddGrey, 1.0668, 1.4147,
                    x1a, y, 0.001, i / 12.0, x0a, y, 0.999, i / 12.0,
                    x0b, yb, 0.999, (i + 1) / 12.0, x1b, yb, 0.001, (i + 1) / 12.0);
            }
        }
        // Section notes under the lanes: glows, euphoria, scratch bases and rails.
        foreach (var n in this.editor.Project.Notes)
        {
            // Every note gets at least a sixteenth of a bar of length for the visibility test and
            // tail.
            double tHead = this.editor.BarToSeconds(n.Bar), tTail = this.editor.BarToSeconds(n.Bar + Math.Max(n.Length, 0.0625));
            if (tTail < tMin || tHead > tMax) continue;
            double ya = Math.Max(-0.13, TimeToY(tHead)), yz = Math.Min(1.72, TimeToY(tTail));
            if (n.Type == SongExport.FX_G || n.Type == SongExport.FX_B || n.Type == SongExport.FX_ALL)
            {
                // FX_G covers lane 0 only, FX_B lane 2 only, and any other FX type, including
                // FX_ALL, covers all three lanes.
                int lo = n.Type == SongExport.FX_B ? 2 : 0, hi = n.Type == SongExport.FX_G ? 0 : 2;
                for (int l = lo; l <= hi; l++)
                    LaneStrip(blank, Color.FromArgb(70, LANE_COLOURS[l]), Blend.Add, 1.0668, 1.4147, l, ya, yz, 0.07, 0, 1, 0, 0);
            }
            else if (n.Type == SongExport.EUPHORIA)
            {
                // Euphoria: a wide glow on the middle lane and filaments across the lanes
                // on every other beat.
                LaneStrip(blank, Color.FromArgb(60, 60, 170, 255), Blend.Add, 1.4668, 1.7147, 1, ya, yz, 0.36, 0, 1, 0, 0);
                if (euphoria.Px != null)
                {
                    double spacing = 60.0 / this.editor.Project.Bpm;
                    // The first even-beat time at or after the note's visible start. Example at
                    // 120 BPM: spacing 0.5 s, so 3.3 s rounds up to 4 s.
                    double tt = Math.Ceiling(Math.Max(tHead, tMin) / (spacing * 2)) * spacing * 2;
                    while (tt < Math.Min(tTail, tMax))
                    {
                        double fy = TimeToY(tt);
                        double x0 = LaneXAtY(0, fy), x1 = LaneXAtY(2, fy);
                        // The filament row cycles through 8 rows of the sheet, offset by the beat
                        // index and advancing 8 rows per second of cursor time.
                        int s = (int) Math.Abs(Math.Floor(tt / spacing + Now * 8)) % 8;
                        Quad(euphoria, Color.White, Blend.Add, 1.0668, 1.4147, x0, fy + 0.07, 0, s / 8.0, x1, fy + 0.07, 1, s / 8.0,
                            x1, fy - 0.02, 1, (s + 1) / 8.0, x0, fy - 0.02, 0, (s + 1) / 8.0);
                        tt += spacing * 2;
                    }
                }
            }
            else if (n.Type == SongExport.FREE_FADE)
            {
                // Scratch bases from the red deck out to both side lanes.
                double headY = TimeToY(tHead), tailY = TimeToY(tTail);
                // Head and tail tabs are up to 0.064 long, shrinking to half the span so they
                // never overlap.
                double tabH = Math.Min(0.064, (tailY - headY) / 2);
                double u0 = 0.15625, u1 = 0.84375;
                foreach (int side in new[] { 0, 2 })
                {
                    Color col = LANE_COLOURS[side];
                    // Without the base art, each side gets a plain glow strip instead.
                    if (bases.Px == null) { LaneStrip(blank, Color.FromArgb(70, col), Blend.Add, 1.0668, 1.4147, side, ya, yz, 0.12, 0, 1, 0, 0); continue; }
                    Action<double, double, double, double> baseStrip = (from, to, va, vb) =>
                    {
                        // Clamped to the visible range, and nothing is drawn once clamping leaves
                        // no span.
                        from = Math.Max(from, -0.13); to = Math.Min(to, 1.72);
                        if (to <= from) return;
                        const int steps = 6;
                        for (int i = 0; i < steps; i++)
                        {
                            double yA = from + (to - from) * i / steps, yB = from + (to - from) * (i + 1) / steps;
                            // The base starts at the red deck.
                            double x0 = RED_X, x1 = RED_X;
                            // The base reaches from the red deck past the side lane by SWING_W.
                            // The green side swaps u so its art mirrors the blue side.
                            double cxA = LaneXAtY(side, yA) + (side == 0 ? -SWING_W : SWING_W), cxB = LaneXAtY(side, yB) + (side == 0 ? -SWING_W : SWING_W);
                            double v0 = va + (vb - va) * i / steps, v1 = va + (vb - va) * (i + 1) / steps;
                            Quad(bases, col, Blend.Lane, 1.0668, 1.4147, x0, yA, side == 0 ? u1 : u0, v0, cxA, yA, side == 0 ? u0 : u1, v0,
                                cxB, yB, side == 0 ? u0 : u1, v1, x1, yB, side == 0 ? u1 : u0, v1);
                        }
                    };
                    // The head tab maps v 0.792..1 and the tail reverses it. The middle holds v at
                    // 1.
                    baseStrip(headY, headY + tabH, 0.792, 1);
                    if (tailY - tabH > headY + tabH) baseStrip(headY + tabH, tailY - tabH, 1, 1);
                    baseStrip(tailY - tabH, tailY, 1, 0.792);
                }
            }
            else if (n.Type == SongExport.FREESTYLE || n.Type == SongExport.FREE_SCRATCH_G || n.Type == SongExport.FREE_SCRATCH_B)
            {
                // Held rails on one deck: the base art along the lane, in the lane's colour.
                int lane = n.Type == SongExport.FREESTYLE ? 1 : n.Type == SongExport.FREE_SCRATCH_G ? 0 : 2;
                Tex sheet = n.Type == SongExport.FREESTYLE ? bases : squares;
                if (sheet.Px == null) { LaneStrip(blank, Color.FromArgb(90, LANE_COLOURS[lane]), Blend.Add, 1.0668, 1.4147, lane, ya, yz, 0.12, 0, 1, 0, 0); continue; }
                double headY = TimeToY(tHead), tailY = TimeToY(tTail);
                double tab = Math.Min(0.064, (tailY - headY) / 2);
                double u0 = 0.15625, u1 = 0.84375;
                Action<double, double, double, double> baseStrip = (from, to, va, vb) =>
                {
                    // Unlike the fade bases, the tabs here are skipped only when wholly off
                    // screen, not clamped.
                    if (to < -0.13 || from > 1.72) return;
                    const int steps = 6;
                    for (int i = 0; i < steps; i++)
                    {
                        double yA = from + (to - from) * i / steps, yB = from + (to - from) * (i + 1) / steps;
                        double cA = LaneXAtY(lane, yA), cB = LaneXAtY(lane, yB);
                        double v0 = va + (vb - va) * i / steps, v1 = va + (vb - va) * (i + 1) / steps;
                        Quad(sheet, LANE_COLOURS[lane], Blend.Lane, 1.0668, 1.4147, cA - SWING_W, yA, u0, v0, cA + SWING_W, yA, u1, v0,
                            cB + SWING_W, yB, u1, v1, cB - SWING_W, yB, u0, v1);
                    }
                };
                baseStrip(headY, headY + tab, 0.792, 1);
                // The middle uses a 0.12-wide lane strip at a constant v of 1, the same width as
                // the tabs' ±SWING_W.
                if (tailY - tab > headY + tab) LaneStrip(sheet, LANE_COLOURS[lane], Blend.Lane, 1.0668, 1.4147, lane,
                    Math.Max(-0.13, headY + tab), Math.Min(1.72, tailY - tab), 0.12, u0, u1, 0, 1);
                baseStrip(tailY - tab, tailY, 1, 0.792);
            }
        }
        // The three lanes.
        if (streams.Px != null)
        {
            // The same column of the streams sheet is used for all three lanes. Only the tint and
            // swing differ.
            DrawLane(streams, 0, 1.0668, 1.4147, -0.13, 1.72, 0.78125, 0.84375);
            DrawLane(streams, 1, 1.0668, 1.4147, -0.13, 1.72, 0.78125, 0.84375);
            DrawLane(streams, 2, 1.0668, 1.4147, -0.13, 1.72, 0.78125, 0.84375);
        }
        else
        {
            // Without the streams art, thin additive lines stand in for the lanes.
            LaneStrip(blank, GREEN, Blend.Add, 1.0668, 1.4147, 0, -0.13, 1.72, 0.012, 0, 1, 0, 0);
            LaneStrip(blank, RED, Blend.Add, 1.0668, 1.4147, 1, -0.13, 1.72, 0.012, 0, 1, 0, 0);
            LaneStrip(blank, BLUE, Blend.Add, 1.0668, 1.4147, 2, -0.13, 1.72, 0.012, 0, 1, 0, 0);
        }
        // Scratch notes on the side decks sit on plinths, joined while less than a bar apart.
        foreach (int lane in new[] { 0, 2 })
        {
            // Scratch types between UP_G and ANY_B with odd values go to green, and even values to
            // blue.
            List<SongNote> scratches = project.Notes
                .Where(s => s.Type >= SongExport.UP_G && s.Type <= SongExport.ANY_B && (s.Type % 2 == 1) == (lane == 0))
                .OrderBy(s => s.Bar).ToList();
            int start = 0;
            while (start < scratches.Count)
            {
                double barFrom = scratches[start].Bar;
                double barTo = scratches[start].Bar + Math.Max(scratches[start].Length, 0.0625);
                int next = start + 1;
                // A note joins the group when it starts less than one bar after the group's
                // current end. Example: a note at bar 4 ends at 4.0625, and a note at 4.9 joins,
                // so the group ends at 4.9625. A note at 6 starts a new group.
                for (; next < scratches.Count && scratches[next].Bar - barTo < 1; next++)
                    barTo = Math.Max(barTo, scratches[next].Bar + Math.Max(scratches[next].Length, 0.0625));
                start = next;
                // Each group is padded by 0.05 s at both ends.
                double t0 = this.editor.BarToSeconds(barFrom) - 0.05, t1 = this.editor.BarToSeconds(barTo) + 0.05;
                if (t1 < tMin || t0 > tMax) continue;
                double y0 = Math.Max(-0.13, TimeToY(t0)), y1 = Math.Min(1.72, TimeToY(t1));
                // Three passes from the plinth sheet: coloured body, white outline and a narrower
                // coloured core, each from its own u column.
                PlinthStrip(plinths, LANE_COLOURS[lane], 1.0668, 1.4147, lane, y0, y1, 0.117, 0.25, 0.375, 0, 67, SWING_W, 64, 106, 0.0378);
                PlinthStrip(plinths, Color.White, 1.0668, 1.4147, lane, y0, y1, 0.117, 0, 0.125, 0, 67, SWING_W, 64, 106, 0.0378);
                PlinthStrip(plinths, LANE_COLOURS[lane], 1.0668, 1.4147, lane, y0, y1, 0.098, 0.5126953125, 0.6123046875, 0, 67, SWING_W, 64, 104, 0.0378);
            }
        }
        // The held-note plinths: coloured body, white outline, coloured core.
        foreach (var n in this.editor.Project.Notes)
        {
            // Only tap types longer than 0.05 bar get a plinth.
            if (n.Type > SongExport.TAP_R || n.Length <= 0.05) continue;
            double t0 = this.editor.BarToSeconds(n.Bar), t1 = this.editor.BarToSeconds(n.Bar + n.Length);
            if (t1 < tMin || t0 > tMax) continue;
            int lane = n.Type == SongExport.TAP_G ? 0 : n.Type == SongExport.TAP_R ? 1 : 2;
            Color c = LANE_COLOURS[lane];
            double y0 = Math.Max(-0.13, TimeToY(t0)), y1 = Math.Min(1.72, TimeToY(t1));
            // Every v value is row 127, so the cap and tile settings all sample the same single
            // row.
            PlinthStrip(plinthsTex, c, 1.0668, 1.4147, lane, y0, y1, 0.098, -0.021484375, 0.146484375, 127, 127, 0.038, 127, 127, 0.0375);
            PlinthStrip(plinthsTex, Color.White, 1.0668, 1.4147, lane, y0, y1, 0.078, 0.228515625, 0.396484375, 127, 127, 0.038, 127, 127, 0.0375);
            PlinthStrip(plinthsTex, c, 1.0668, 1.4147, lane, y0, y1, 0.059, 0.494140625, 0.630859375, 127, 127, 0.038, 127, 127, 0.0375);
        }
        // Beat markers at both edges of the highway; every fourth beat is lit.
        if (ring.Px != null)
        {
            double step = 60.0 / this.editor.Project.Bpm;
            // Index of the first beat inside the window, counted from the song offset.
            double first = Math.Ceiling((tMin - this.editor.Project.OffsetSeconds) / step);
            while (true)
            {
                double t = this.editor.Project.OffsetSeconds + first * step;
                if (t > tMax) break;
                // Adding 4 before the second modulo keeps negative indices correct. For example,
                // -3 gives 1 and is unlit, while -4 gives 0 and is lit.
                bool lit = ((long) first % 4 + 4) % 4 == 0;
                double y = TimeToY(t), x0 = DeckX(0, y) - 0.13, x1 = DeckX(2, y) + 0.13;
                // These select the texture's v rows: 0..0.5 for plain beats and 0.5..1 for lit
                // ones. The right-hand marker mirrors u.
                double u0 = lit ? 0.5 : 0, u1 = lit ? 1 : 0.5;
                Color col = Color.FromArgb(lit ? 224 : 128, 255, 255, 255); // the lit set is brighter
                Quad(ring, col, Blend.Alpha, 1.0668, 1.4147, x0, y + 0.0075, 0, u0, x0 + 0.038, y + 0.0075, 1, u0, x0 + 0.038, y - 0.0075, 1, u1, x0, y - 0.0075, 0, u1);
                Quad(ring, col, Blend.Alpha, 1.0668, 1.4147, x1 - 0.038, y + 0.0075, 1, u0, x1, y + 0.0075, 0, u0, x1, y - 0.0075, 0, u1, x1 - 0.038, y - 0.0075, 1, u1);
                first++;
            }
        }
        // Flashes above the catchers for notes just struck or being held.
        if (streams.Px != null)
            foreach (var n in this.editor.Project.Notes)
            {
                // Maps taps by colour, scratches by parity, free scratches to their side and
                // FREESTYLE to red. Any other note type gets -1 and is skipped.
                int lane = n.Type <= SongExport.TAP_R ? (n.Type == SongExport.TAP_G ? 0 : n.Type == SongExport.TAP_R ? 1 : 2)
                    : n.Type <= SongExport.ANY_B ? (n.Type % 2 == 1 ? 0 : 2)
                    : n.Type == SongExport.FREE_SCRATCH_G || n.Type == SongExport.FREE_SCRATCH_B ? (n.Type == SongExport.FREE_SCRATCH_G ? 0 : 2)
                    : n.Type == SongExport.FREESTYLE ? 1 : -1;
                if (lane < 0) continue;
                double t0 = this.editor.BarToSeconds(n.Bar), t1 = this.editor.BarToSeconds(n.Bar + n.Length);
                bool held = n.Length > 0.05 && (n.Type <= SongExport.TAP_R || n.Type >= SongExport.FREESTYLE) && Now >= t0 && Now <= t1;
                double ago = Now - t0;
                // A note held at the cursor flashes steadily at 0.7. Otherwise the flash fades
                // linearly over 0.25 s after the strike: 0.1 s after, alpha is 0.6, or 102 of 170.
                if (!held && (ago < 0 || ago > 0.25)) continue;
                double alpha = held ? 0.7 : 1 - ago / 0.25;
                // Near 9 and far 10 lie beyond these heights, so the flash is never
                // distance-faded.
                LaneStrip(streams, Color.FromArgb((int)(170 * alpha), LANE_COLOURS[lane]), Blend.Lane, 9, 10, lane, CATCH_Y, 0.2994, 0.075, 0.78125, 0.84375, -(10.06 - 4), 0);
            }
        // The side buttons move out with their lanes.
        double[] panelLift = { ButtonOut(0) * -SWING_W, 0, ButtonOut(2) * SWING_W };
        // The catcher panel from the game's own mesh.
        if (panel.Px != null)
            for (int v = 0; v < CATCHERS.Length; v += 17)
            {
                // Each 17-float record is lane, then x, y, u and v for each corner. Positions are
                // relative to the lane's deck at CATCH_Y.
                int lane = (int) CATCHERS[v];
                int slot = v / 17;
                // Only mesh slots 6, 7, 26 and 27 move with the side lanes.
                double X = RED_X + (lane - 1) * LANE_GAP + (slot == 6 || slot == 7 || slot == 26 || slot == 27 ? panelLift[lane] : 0);
                // Mesh u and v are divided by 1024 and 512 to turn them into 0..1 coordinates.
                Quad(panel, Color.White, Blend.Alpha, 9.0, 10.0,
                    X + CATCHERS[v + 1], CATCH_Y + CATCHERS[v + 2], CATCHERS[v + 3] / 1024, CATCHERS[v + 4] / 512,
                    X + CATCHERS[v + 5], CATCH_Y + CATCHERS[v + 6], CATCHERS[v + 7] / 1024, CATCHERS[v + 8] / 512,
                    X + CATCHERS[v + 9], CATCH_Y + CATCHERS[v + 10], CATCHERS[v + 11] / 1024, CATCHERS[v + 12] / 512,
                    X + CATCHERS[v + 13], CATCH_Y + CATCHERS[v + 14], CATCHERS[v + 15] / 1024, CATCHERS[v + 16] / 512);
            }
        // The gems, far ones first, layered from the gem sheet.
        foreach (var n in project.Notes.Where(k => k.Type <= SongExport.ANY_B).OrderByDescending(k => k.Bar))
        {
            // Drawn from the highest bar down, so nearer gems paint over farther ones.
            double t0 = this.editor.BarToSeconds(n.Bar);
            if (t0 < tMin || t0 > tMax) continue;
            if (this.editor.Playing && t0 < Now - 0.02) continue; // struck notes are not drawn while playing
            double y = TimeToY(t0);
            int lane = n.Type <= SongExport.TAP_R ? (n.Type == SongExport.TAP_G ? 0 : n.Type == SongExport.TAP_R ? 1 : 2) : (n.Type % 2 == 1 ? 0 : 2);
            double x = LaneXAtY(lane, y);
            Color c = LANE_COLOURS[lane];
            if (gems.Px == null) { Quad(blank, c, Blend.Alpha, 1.0668, 1.4147, x - 0.03, y + 0.03, 0, 0, x + 0.03, y + 0.03, 0, 0, x + 0.03, y - 0.03, 0, 0, x - 0.03, y - 0.03, 0, 0); continue; }
            Action<double, double, Color, Blend, double, bool> gem = (col, row, tint, bl, size, flip) =>
            {
                // Later layers get a small negative z, which shifts their projection slightly from
                // the base layer.
                lift = (row == 2 && col == 0) ? -0.0045 : (row == 3 || col > 0) ? -0.009 : 0;
                double r = size / 2;
                // Cells are a quarter of the sheet in each direction, inset by 0.005 so
                // neighbouring cells do not bleed in.
                double u0 = col * 0.25 + 0.005, u1 = col * 0.25 + 0.245;
                double v0 = row * 0.25 + 0.005, v1 = row * 0.25 + 0.245;
                if (flip) { double vv = v0; v0 = v1; v1 = vv; }
                Quad(gems, tint, bl, 1.0668, 1.4147, x - r, y + r, u0, v1, x + r, y + r, u1, v1, x + r, y - r, u1, v0, x - r, y - r, u0, v0);
                lift = 0;
            };
            if (n.Type <= SongExport.TAP_R)
            {
                // Tap gem: coloured base, white rim, coloured face, and a centre that marks a hold.
                gem(0, 0, c, Blend.Alpha, 0.0778, false);
                gem(0, 1, Color.White, Blend.Alpha, 0.0778, false);
                gem(0, 2, c, Blend.Alpha, 0.0721, false);
                // A hold shows the column-3 centre. A plain tap uses column 0 of the same row.
                gem(n.Length > 0.05 ? 3 : 0, 3, Color.White, Blend.Alpha, 0.0665, false);
            }
            else
            {
                // Scratch gem, flipped by its direction.
                bool opposite = n.Type == SongExport.UP_G || n.Type == SongExport.UP_B;
                if (n.Type >= SongExport.ANY_G) gem(1, 0, Color.White, Blend.Alpha, 0.07, false);
                else
                {
                    gem(1, 2, c, Blend.Alpha, 0.0636, !opposite);
                    gem(1, 3, Color.White, Blend.Alpha, 0.0636, !opposite);
                }
            }
        }
        // Fade notes: arrows from the lane towards the side it fades to.
        if (streams.Px != null)
            foreach (var n in project.Notes.Where(x => x.Type >= SongExport.SPIKE_L && x.Type <= SongExport.SPIKE_C))
            {
                double t = this.editor.BarToSeconds(n.Bar);
                if (t < tMin || t > tMax) continue;
                double y = TimeToY(t);
                int lane = n.Type == SongExport.SPIKE_L ? 0 : (n.Type == SongExport.SPIKE_R ? 2 : 1);
                double laneX = LaneXAtY(lane, y);
                // SPIKE_C draws arrows both ways from the red lane. SPIKE_L and SPIKE_R draw one
                // toward their own side.
                foreach (double s in n.Type == SongExport.SPIKE_C ? new[] { -1.0, 1.0 } : new[] { n.Type == SongExport.SPIKE_L ? -1.0 : 1.0 })
                {
                    // Each arrow is 0.115 long and 0.036 tall, with its base at the lane centre.
                    double cx = laneX + s * 0.115;
                    double h = 0.018;
                    Quad(streams, LANE_COLOURS[lane], Blend.Lane, 1.0668, 1.4147, laneX, y + h, 0.353515625, 0.0, cx, y + h, 0.400390625, 0.0, cx, y - h, 0.400390625, 0.1953125, laneX, y - h, 0.353515625, 0.1953125);
                }
            }
        // Bloom on the raw pixels, before the text.
        Bloom();
        var bmp = new Bitmap(fw, fh, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var bits = bmp.LockBits(new Rectangle(0, 0, fw, fh), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // The 32bpp ARGB layout has a stride of exactly fw × 4 bytes, so the whole buffer
            // copies in one call.
            System.Runtime.InteropServices.Marshal.Copy(frame, 0, bits.Scan0, frame.Length);
            bmp.UnlockBits(bits);
            e.Graphics.DrawImageUnscaled(bmp, 0, 0);
        }
        finally { bmp.Dispose(); }
        // Status line: cursor time as m:ss.ff, bar, camera at that bar, and a control help text.
        using (var f = new Font("Segoe UI", 9))
            e.Graphics.DrawString(TimeSpan.FromSeconds(Math.Max(0, Now)).ToString(@"m\:ss\.ff") + "   bar "
                + this.editor.SecondsToBar(Now).ToString("0.00") + "   camera: " + this.editor.CameraAt(this.editor.SecondsToBar(Now))
                + "   (wheel: move, Ctrl+wheel: note speed, click a lane to place, right-click to delete)",
                f, Brushes.Gray, 8, 8);
    }

    // Glow around the bright pixels, computed at a quarter of the resolution.
    private void Bloom()
    {
        // Bright light is gathered into 4 × 4 blocks, blurred there, then added back at full
        // resolution.
        const int S = 4;
        int w = (fw + S - 1) / S, h = (fh + S - 1) / S;
        float[] br = new float[w * h], bg = new float[w * h], bb = new float[w * h];
        for (int py = 0; py < fh; py++)
            for (int px = 0; px < fw; px++)
            {
                int c = frame[py * fw + px], i = (py / S) * w + px / S;
                float r = ((c >> 16) & 255) / 255f, g = ((c >> 8) & 255) / 255f, b = (c & 255) / 255f;
                float lum = 0.30f * r + 0.59f * g + 0.11f * b;
                // Only luminance above 0.55 contributes, normalised so that 16 fully white pixels
                // add a weight of 1 to their block. Example: lum 1 gives 1/16 per pixel.
                float add = Math.Max(0, lum - 0.55f) / 0.45f / S / S;
                br[i] += r * add; bg[i] += g * add; bb[i] += b * add;
            }
        // Two passes of the box blur approximate a softer, wider falloff.
        for (int pass = 0; pass < 2; pass++)
        {
            Blur(br, w, h); Blur(bg, w, h); Blur(bb, w, h);
        }
        for (int py = 0; py < fh; py++)
            for (int px = 0; px < fw; px++)
            {
                int i = (py / S) * w + px / S, c = frame[py * fw + px];
                int r = Math.Min(255, ((c >> 16) & 255) + (int) (br[i] * 255 * 0.9f));
                int g = Math.Min(255, ((c >> 8) & 255) + (int) (bg[i] * 255 * 0.9f));
                int b = Math.Min(255, (c & 255) + (int) (bb[i] * 255 * 0.9f));
                // Glow is added at 0.9 strength and capped at 255. The original alpha byte is
                // kept.
                frame[py * fw + px] = (int) (c & 0xFF000000) | (r << 16) | (g << 8) | b;
            }
    }
    /// <summary>
    /// Separable 7-tap box blur, first horizontal into t, then vertical back into a. At the edges
    /// it averages only the taps inside the grid, so borders do not darken.
    /// </summary>
    private static void Blur(float[] a, int w, int h)
    {
        float[] t = new float[a.Length];
        const int r = 3;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float sum = 0; int n = 0;
                for (int dx = -r; dx <= r; dx++) { int X = x + dx; if (X < 0 || X >= w) continue; sum += a[y * w + X]; n++; }
                t[y * w + x] = sum / n;
            }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float sum = 0; int n = 0;
                for (int dy = -r; dy <= r; dy++) { int Y = y + dy; if (Y < 0 || Y >= h) continue; sum += t[Y * w + x]; n++; }
                a[y * w + x] = sum / n;
            }
    }

    /// <summary>
    /// Turns a click into the nearest lane and the time under it. Fit and BuildFades run here
    /// because clicks can arrive before or between paints.
    /// </summary>
    private bool Hit(int sx, int sy, out int lane, out double seconds)
    {
        lane = -1; seconds = 0;
        Fit();
        BuildFades();
        double x, y;
        // Clicks off the ground plane or outside the drawn y range are rejected.
        if (!Unproject(sx, sy, out x, out y) || y < -0.13 || y > 1.72) return false;
        seconds = YToTime(y);
        double best = double.MaxValue;
        for (int l = 0; l < 3; l++)
        {
            double d = Math.Abs(x - LaneXAtY(l, y));
            if (d < best) { best = d; lane = l; }
        }
        // Only a click within half a lane gap of a lane counts.
        return best < LANE_GAP / 2;
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        int lane;
        double t;
        if (!Hit(e.X, e.Y, out lane, out t)) return;
        double snap = this.editor.SnapBars;
        double bar = this.editor.SecondsToBar(t);
        // Rounds to the nearest snap step. With snap 0.25, bar 3.13 becomes round(12.52) × 0.25 =
        // 3.25.
        if (snap > 0) bar = Math.Round(bar / snap) * snap;
        SongProject p = this.editor.Project;
        if (e.Button == MouseButtons.Right)
        {
            // The nearest note (or marker/euphoria) on this bar-ish.
            SongNote hit = null;
            // A note on the clicked lane must be within an eighth of a bar to be picked.
            double best = 0.125;
            // Closest note on the lane first, else a lane-less note whose span covers the bar.
            SongNote overlap = null;
            foreach (SongNote n in p.Notes)
            {
                // Section markers are never deleted here.
                if (n.Type == SongExport.SECTION) continue;
                // Lane of each note type for hit testing. Types with no lane get -1 and are
                // matched by span instead.
                int nl = n.Type == SongExport.TAP_G || n.Type == SongExport.UP_G || n.Type == SongExport.DOWN_G || n.Type == SongExport.ANY_G || n.Type == SongExport.SPIKE_L ? 0
                    : (n.Type == SongExport.TAP_R || n.Type == SongExport.SPIKE_C ? 1 : (n.Type == SongExport.TAP_B || n.Type == SongExport.UP_B || n.Type == SongExport.DOWN_B || n.Type == SongExport.ANY_B || n.Type == SongExport.SPIKE_R ? 2 : -1));
                double db = Math.Abs(n.Bar - bar);
                if (nl == lane && db < best) { best = db; hit = n; }
                // A section covers a span: clicking anywhere along it hits it.
                if (nl < 0 && bar >= n.Bar && bar <= n.Bar + Math.Max(n.Length, 0.25)) overlap = n;
            }
            // A lane note near the bar takes priority over a covering lane-less note.
            hit = hit ?? overlap;
            if (hit != null) { p.Notes.Remove(hit); this.editor.RefreshViews(); }
        }
        else if (e.Button == MouseButtons.Left)
        {
            // Tool kinds map to the place rows 3, 4 and 5; any other tool places on the clicked
            // lane's row.
            int row = (this.editor.ToolKind == "cfl" || this.editor.ToolKind == "cfc"
                     || this.editor.ToolKind == "cfr" || this.editor.ToolKind == "spike")
                ? 3 : (this.editor.ToolKind == "fx" ? 4
                     : (this.editor.ToolKind == "euph" || this.editor.ToolKind == "free" ? 5 : lane));
            // PlaceAt returns a message to show, or null when there is nothing to report.
            string msg = this.editor.PlaceAt(row, bar, 1, lane == 1, lane == 2);
            if (msg != null) this.editor.Say(msg);
        }
    }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if ((ModifierKeys & Keys.Control) != 0)
            this.speed = Math.Max(0.3, Math.Min(4, this.speed * (e.Delta > 0 ? 1.18 : 0.85)));
        else
        {
            // Scrolling stops playback so the cursor can be moved by hand.
            this.editor.StopPlay();
            // One snap length converted to seconds, measured from bar 0. With no snap, the step is
            // 0.1 s.
            double step = this.editor.SnapBars > 0 ? this.editor.BarToSeconds(this.editor.SnapBars) - this.editor.BarToSeconds(0) : 0.1;
            this.editor.CursorSeconds = this.editor.CursorSeconds + (e.Delta > 0 ? step : -step);
        }
        Invalidate();
    }
    protected override bool IsInputKey(Keys keyData)
    {
        // Reports Space as an input key, so the control receives it as a key event.
        return keyData == Keys.Space || base.IsInputKey(keyData);
    }
}
