/*
 * Draws and edits a song chart kept in the editor's Project: deck notes, crossfades, effects,
 * guitar frets, section markers and show cues. Each note position is in bars; the editor converts
 * bars to seconds, and viewStart and pxPerSecond convert seconds to pixels, with time starting at
 * x = 110. OnPaint stacks fixed-height rows under a ruler and places everything by that mapping.
 * OnMouseDown either acts at once (volume strip, section markers, right-click deletes,
 * single-click crossfades and spikes) or records pending state in dragFrom/dragRow, resizing or
 * volumeDrag. OnMouseMove updates that state, and OnMouseUp turns it into a note or cue and clears
 * it. Chart edits end with editor.RefreshViews.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// The editing surface: a ruler with tempo beats and section markers, lanes
/// for the three decks, the crossfader, effects, euphoria and freestyle, a row
/// per show-cue kind (cameras, lights, pyro / screens, crowd) and, when the
/// song has them, guitar lanes. Left-click or drag places with the current
/// tool; right-click deletes nearby; Ctrl+wheel zooms around the cursor.
class Timeline : Control
{
    /// <summary>
    /// The owning form. It supplies the Project, the audio stems, the per-deck volume and mute
    /// arrays, the selected tools, and the bar/second conversions.
    /// </summary>
    readonly SongEditorForm editor;
    /// <summary>
    /// Zoom in pixels per second of song time. OnMouseWheel keeps it between 10 and 2000.
    /// </summary>
    double pxPerSecond = 120;
    /// <summary>
    /// Cursor position in seconds. While the editor is playing, OnPaint overwrites it from
    /// editor.CursorSeconds.
    /// </summary>
    public double CursorSeconds;
    /// <summary>
    /// Song time in seconds shown at x = 110. The wheel and ShowCursor keep it at -2 or above, but
    /// zooming and playback do not clamp it.
    /// </summary>
    double viewStart;
    /// <summary>
    /// Row labels. The array index is the row number used by Row, RowAt and LaneDeck, so the order
    /// must match those mappings.
    /// </summary>
    private static readonly string[] ROWS_DJ = { "Green", "Red", "Blue", "Crossfader", "Effects",
                                  "Euphoria / Freestyle", "Camera", "Lights", "Pyro / screens", "Crowd" };
    // Guitar adds five fret rows (Green..Orange) and a star-power row below.
    private static readonly string[] ROWS_GUITAR = ROWS_DJ.Concat(new[] { "Guitar green", "Guitar red", "Guitar yellow",
        "Guitar blue", "Guitar orange", "Guitar star power" }).ToArray();
    // Which guitar difficulty the guitar lanes show and write.
    public static int GuitarDiff = 3;
    /// <summary>
    /// Switching the list on HasGuitar changes the row count, so RowHeight and the hit-testing
    /// change with it.
    /// </summary>
    private string[] ROWS => editor.Project.HasGuitar ? ROWS_GUITAR : ROWS_DJ;
    /// <summary>
    /// Indexed by guitar fret 0..5, where index 5 is the star-power colour. Index 0 also colours
    /// the guitar lane's volume strip.
    /// </summary>
    private static readonly Color[] FRETS = { Color.FromArgb(60, 200, 80), Color.FromArgb(220, 60, 60),
        Color.FromArgb(235, 215, 50), Color.FromArgb(70, 130, 230), Color.FromArgb(240, 140, 40),
        Color.FromArgb(150, 220, 255) };
    /// <summary>
    /// Deck colours, shared by the lane controls, the waveform and DrawNote.
    /// </summary>
    private static readonly Color GREEN = Color.FromArgb(60, 200, 80), RED = Color.FromArgb(220, 60, 60),
        BLUE = Color.FromArgb(70, 130, 230);
    /// <summary>
    /// Height in pixels of the ruler strip at the top, where beat numbers and section markers are
    /// drawn.
    /// </summary>
    const int RULER = 22;
    /// <summary>
    /// A show cue of group g sits on row SHOW_ROW + g. Group 0 holds the cameras, and OnPaint draws
    /// four groups.
    /// </summary>
    const int SHOW_ROW = 6; // first of the ShowCatalog.GROUPS rows
    const int GUITAR_ROW = 10; // first of the five fret rows, then star power
    // The volume strip at the left of a deck lane — same strip in Edit and Play.
    const int SPEAKER_X = 46, SPEAKER_SIZE = 11, SLIDER_X0 = 62, SLIDER_X1 = 104;
    // Note types on the chart.
    const int TAP_GREEN = 0, TAP_BLUE = 1, TAP_RED = 2;
    const int UP_GREEN = 3, UP_BLUE = 4, DOWN_GREEN = 5, DOWN_BLUE = 6, ANY_GREEN = 7, ANY_BLUE = 8;
    const int CF_RIGHT = 9, CF_MIDDLE = 10, CF_LEFT = 11;
    const int FX_GREEN = 12, FX_BLUE = 13, FX_ALL = 22;
    const int EUPHORIA = 15, FREESTYLE_SOUND = 16, FREESTYLE_CF = 17;
    const int SPIKE_LEFT = 27, SPIKE_RIGHT = 28, SPIKE_MIDDLE = 29;
    const int FREE_SCRATCH_GREEN = 31, FREE_SCRATCH_BLUE = 32;
    /// <summary>
    /// Guitar note types are built in OnMouseUp as GUITAR0 + difficulty * 10 + fret, so difficulty
    /// 3, fret 2 gives 2032.
    /// </summary>
    const int SECTION = 1000, GUITAR0 = 2000;
    /// <summary>
    /// dragFrom is the pixel x of a pending placement press, with -1 meaning none. dragRow is the
    /// row it started on.
    /// </summary>
    int dragFrom = -1, dragRow = -1;
    /// <summary>
    /// The note whose end is being dragged. EndAt sets it in OnMouseDown, OnMouseMove changes its
    /// Length, and OnMouseUp clears it.
    /// </summary>
    SongNote resizing;

    /// The deck each lane can play through: Green, Red and Blue rows and the
    /// first guitar lane, else none.
    int LaneDeck(int row) { return row == 2 ? 1 : row == 1 ? 2 : row == 0 ? 0 : row == GUITAR_ROW && editor.Project.HasGuitar ? 3 : -1; }

    /// Set a deck's volume from a click/drag on its track: x in the slider span.
    void SetVolumeAt(int deck, int x)
    {
        // Maps x linearly over the 42 px slider with integer division and clamps to 0..100. For
        // example, x = 83 gives 21 * 100 / 42 = 50.
        editor.layerVolume[deck] = Math.Max(0, Math.Min(100, (x - SLIDER_X0) * 100 / (SLIDER_X1 - SLIDER_X0)));
        // Raising the volume of a muted deck unmutes it; dragging to zero does not mute it.
        if (!editor.layerOn[deck] && editor.layerVolume[deck] > 0) editor.layerOn[deck] = true;
        editor.ApplyVolume(deck);
        editor.LayersChanged();
        Invalidate();
    }

    /// Draw the volume strip — speaker badge (lit when playing, struck through
    /// when muted, dim when the deck has no audio) and the slider.
    void DrawLaneControls(Graphics g, int deck, int y, int rh, Color col)
    {
        // A deck counts as live only when the editor has an audio stem for it. A deck that is not
        // live draws a dim outline and track with no knob.
        bool live = editor.Stem(deck) != null;
        bool on = editor.layerOn[deck];
        int cy = y + rh / 2;
        var box = new Rectangle(SPEAKER_X, cy - SPEAKER_SIZE / 2, SPEAKER_SIZE, SPEAKER_SIZE);
        var dim = Color.FromArgb(80, 80, 85);
        using (var pen = new Pen(live ? Color.FromArgb(170, 170, 175) : dim))
        {
            g.DrawRectangle(pen, box);
            if (live)
            {
                // When on, the box is filled with the lane colour. When off, the else branch draws
                // an X.
                if (on) using (var b = new SolidBrush(col)) g.FillRectangle(b, box.X + 2, box.Y + 2, box.Width - 3, box.Height - 3);
                else
                {
                    g.DrawLine(pen, box.Left + 2, box.Top + 2, box.Right - 2, box.Bottom - 2);
                    g.DrawLine(pen, box.Right - 2, box.Top + 2, box.Left + 2, box.Bottom - 2);
                }
            }
        }
        // Knob x from the volume: 50 gives 62 + 50 * 42 / 100 = 83, the same point SetVolumeAt
        // maps back to 50.
        int knob = SLIDER_X0 + editor.layerVolume[deck] * (SLIDER_X1 - SLIDER_X0) / 100;
        using (var pen = new Pen(dim, 2)) g.DrawLine(pen, SLIDER_X0, cy, SLIDER_X1, cy);
        if (live)
        {
            // The part of the track left of the knob is drawn in the lane colour when on, grey
            // when muted.
            using (var pen = new Pen(on ? col : Color.FromArgb(110, 110, 115), 2)) g.DrawLine(pen, SLIDER_X0, cy, knob, cy);
            using (var b = new SolidBrush(on ? Color.FromArgb(225, 225, 230) : Color.FromArgb(120, 120, 125)))
                g.FillRectangle(b, knob - 2, cy - 5, 5, SPEAKER_SIZE);
        }
    }

    public Timeline(SongEditorForm editor)
    {
        this.editor = editor;
        // Double buffering keeps the full repaint on each Invalidate from flickering.
        DoubleBuffered = true;
        BackColor = Color.FromArgb(24, 24, 26);
        // Selectable lets the Focus call in OnMouseDown take keyboard focus, so Space (see
        // IsInputKey) reaches this control.
        SetStyle(ControlStyles.Selectable, true);
    }

    /// <summary>
    /// Splits the height left after the ruler and a 16 px bottom strip (where the cursor time is
    /// written) evenly between rows, with a minimum of 20. For example, Height 400 with 10 rows
    /// gives 362 / 10 = 36.
    /// </summary>
    int RowHeight { get { return Math.Max(20, (Height - RULER - 16) / ROWS.Length); } }

    /// Which row a note type belongs to: -1 for a section marker (drawn on the
    /// ruler), -2 for a guitar note of another difficulty.
    static int Row(int type)
    {
        // Deck types are checked first, then SECTION. Guitar types must be caught before the
        // second switch, whose default would otherwise put them on row 5.
        switch (type)
        {
            case TAP_GREEN: case UP_GREEN: case DOWN_GREEN: case ANY_GREEN: return 0;
            case TAP_RED: return 1;
            case TAP_BLUE: case UP_BLUE: case DOWN_BLUE: case ANY_BLUE:
            case FREE_SCRATCH_BLUE: return 2;
            case FREE_SCRATCH_GREEN: return 0;
            case SECTION: return -1;
        }
        // Fret 0..5 of the shown difficulty maps to rows 10..15; any other difficulty returns -2
        // and is hidden.
        if (SongExport.IsGuitar(type)) return SongExport.GuitarDiff(type) == GuitarDiff ? GUITAR_ROW + SongExport.GuitarFret(type) : -2;
        switch (type)
        {
            case CF_RIGHT: case CF_MIDDLE: case CF_LEFT: case FREESTYLE_CF:
            case SPIKE_LEFT: case SPIKE_RIGHT: case SPIKE_MIDDLE: return 3;
            case FX_GREEN: case FX_BLUE: case FX_ALL: return 4;
            // Euphoria, freestyle sounds and any type not matched above all land on row 5.
            default: return 5;
        }
    }

    int RowAt(int y)
    {
        // Integer division truncates toward zero, so a y up to one row height above the ruler also
        // gives i = 0; the y >= RULER test rejects those.
        int i = (y - RULER) / RowHeight;
        return (y >= RULER && i >= 0 && i < ROWS.Length) ? i : -1;
    }

    /// <summary>
    /// Inverse of SecondsToX. With viewStart 5 and 120 px/s, x = 350 gives 5 + 240 / 120 = 7 s.
    /// </summary>
    double XToSeconds(int x) { return viewStart + (x - 110) / pxPerSecond; }
    /// <summary>
    /// The cast truncates toward zero, so sub-pixel positions round toward the 110 origin.
    /// </summary>
    int SecondsToX(double s) { return 110 + (int)((s - viewStart) * pxPerSecond); }
    /// <summary>
    /// Rounds a bar to the nearest multiple of SnapBars, or leaves it unchanged when SnapBars is 0
    /// or less. With SnapBars 0.25, bar 1.37 gives round(5.48) * 0.25 = 1.25.
    /// </summary>
    double Snap(double bar) { return editor.SnapBars > 0 ? Math.Round(bar / editor.SnapBars) * editor.SnapBars : bar; }

    // Scroll so the cursor stays on screen.
    public void ShowCursor()
    {
        // Scrolls only when the cursor is left of the view or past 90% of the visible span, then
        // puts it 30% in. With 10 s visible, viewStart 0 and cursor 12, the new viewStart is 9.
        double secs = Math.Max(1, (Width - 110) / pxPerSecond);
        if (CursorSeconds < viewStart || CursorSeconds > viewStart + secs * 0.9)
            viewStart = Math.Max(-2, CursorSeconds - secs * 0.3);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var project = editor.Project;
        // During playback the view follows the editor's cursor, pinned one third from the left of
        // the time area.
        if (editor.Playing)
        {
            CursorSeconds = editor.CursorSeconds;
            var visible = Math.Max(1, (Width - 110) / pxPerSecond);
            viewStart = CursorSeconds - visible * 0.33;
        }
        int rowH = RowHeight;
        using (var labelFont = new Font("Segoe UI", 8))
        using (var labelBrush = new SolidBrush(Color.FromArgb(150, 150, 150)))
        {
            // Row backgrounds and labels.
            for (int i = 0; i < ROWS.Length; i++)
            {
                int y = RULER + i * rowH;
                using (var rowBrush = new SolidBrush(i % 2 == 0 ? Color.FromArgb(32, 32, 35) : Color.FromArgb(28, 28, 30)))
                    g.FillRectangle(rowBrush, 0, y, Width, rowH);
                g.DrawString(ROWS[i], labelFont, labelBrush, 4, y + rowH / 2 - 7);
                // The volume strip is drawn only on rows LaneDeck maps to a deck, in that deck's
                // colour; the guitar lane uses the first fret colour.
                int laneDeck = LaneDeck(i);
                if (laneDeck >= 0)
                    DrawLaneControls(g, laneDeck, y, rowH, laneDeck == 2 ? RED : laneDeck == 0 ? GREEN
                        : laneDeck == 1 ? BLUE : FRETS[0]);
                // Mini levels of each deck's audio.
                if (i >= 3) continue;
                // Row 0 shows deck 0, row 1 deck 2 and row 2 deck 1, the same pairing LaneDeck
                // uses.
                var stem = editor.Stem(i == 0 ? 0 : i == 1 ? 2 : 1);
                if (stem == null) continue;
                // Stem.Gain holds one level per frame; dividing Rate by 1152 gives frames per
                // second, so a time converts to a frame index.
                double framesPerSecond = stem.Rate / 1152.0;
                var col = i == 1 ? RED : i == 0 ? GREEN : BLUE;
                using (var pen = new Pen(Color.FromArgb(70, col)))
                    for (int px = 110; px < Width; px++)
                    {
                        // Each pixel column samples the single frame at its time; columns before
                        // the start or past the end of the stem are skipped.
                        int frame = (int)(XToSeconds(px) * framesPerSecond);
                        if (frame < 0 || frame >= stem.Frames) continue;
                        // Levels at or below 120 draw nothing and 210 or more fill the row. For
                        // example, 165 gives 0.5, a line half of (rowH - 6) tall centred in the
                        // row.
                        double amp = Math.Max(0, (stem.Gain[frame] - 120) / 90.0);
                        int half = (int)(Math.Min(1.0, amp) * (rowH - 6) / 2);
                        g.DrawLine(pen, px, y + rowH / 2 - half, px, y + rowH / 2 + half);
                    }
            }
            // Tempo beats and measure numbers.
            double spb = 60.0 / project.Bpm;
            // Index of the beat at or before the left edge, counted from OffsetSeconds; it is
            // negative for beats before the offset.
            double first = Math.Floor((viewStart - project.OffsetSeconds) / spb);
            // The loop has no bound of its own and stops once a beat's x passes the right edge.
            for (double b = first; ; b++)
            {
                double sec = project.OffsetSeconds + b * spb;
                int x = SecondsToX(sec);
                if (x > Width) break;
                if (x < 110) continue;
                // Every fourth beat is a bar line. The "+ 4) % 4" keeps negative indexes right: b
                // = -4 gives 0 (a bar), b = -3 gives 1.
                bool bar = ((long)b % 4 + 4) % 4 == 0;
                using (var pen = new Pen(bar ? Color.FromArgb(110, 110, 115) : Color.FromArgb(55, 55, 60)))
                    g.DrawLine(pen, x, RULER, x, Height);
                // Measure numbers are b / 4, written only from beat 0 on.
                if (bar && b >= 0) g.DrawString(((long)b / 4).ToString(), labelFont, labelBrush, x + 2, 4);
            }
            // Notes, and section markers on the ruler.
            foreach (var m in project.Notes)
            {
                int x = SecondsToX(editor.BarToSeconds(m.Bar));
                int x2 = SecondsToX(editor.BarToSeconds(m.Bar + m.Length));
                // Skips notes whose whole span is left of the time area or starting past the right
                // edge.
                if (x2 < 110 || x > Width) continue;
                int row = Row(m.Type);
                int y = RULER + row * rowH;
                // Guitar notes of another difficulty, and guitar rows when the project has no
                // guitar (row 10 or more with 10 rows), are not drawn.
                if (row == -2 || row >= ROWS.Length) continue;
                // Section markers (row -1) draw as a thin mark on the ruler with their name.
                if (row < 0)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(255, 200, 120)))
                    {
                        g.FillRectangle(brush, x, 0, 2, RULER);
                        g.DrawString(m.Text ?? "", labelFont, brush, x + 3, 9);
                    }
                    continue;
                }
                // Gives every note at least 4 px of span so zero-length notes keep a visible
                // width.
                DrawNote(g, labelFont, m, x, Math.Max(x2, x + 4), y, rowH);
            }
            // Show rows: a camera runs until the next camera; other cues show their own length.
            var cameras = project.Show.Where(c => ShowCatalog.Group(c.Cue) == 0).OrderBy(c => c.Bar).ToList();
            // One colour per show group, indexed 0..3.
            var colors = new Color[] { Color.FromArgb(200, 170, 255), Color.FromArgb(255, 220, 90),
                                       Color.FromArgb(255, 120, 60), Color.FromArgb(120, 220, 200) };
            foreach (var cue in project.Show)
            {
                var entry = ShowCatalog.Find(cue.Cue);
                int group = ShowCatalog.Group(cue.Cue);
                // Cues whose key is not in the catalog or has no group are not drawn.
                if (entry == null || group < 0) continue;
                // 0.03125 is 1/32 of a bar.
                double end = cue.Bar + Math.Max(cue.Length, 0.03125); // a cue with no length shows a short tick
                if (group == 0)
                {
                    // IndexOf matches the same cue object from the sorted list. The last camera
                    // runs to the end of the song.
                    int idx = cameras.IndexOf(cue);
                    end = idx + 1 < cameras.Count ? cameras[idx + 1].Bar : editor.SecondsToBar(editor.SongSeconds);
                }
                int x = SecondsToX(editor.BarToSeconds(cue.Bar));
                // At least 3 px wide.
                int x2 = Math.Max(x + 3, SecondsToX(editor.BarToSeconds(end)));
                if (x2 < 110 || x > Width) continue;
                int y = RULER + (SHOW_ROW + group) * rowH;
                using (var band = new SolidBrush(Color.FromArgb(group == 0 ? 60 : 110, colors[group])))
                    g.FillRectangle(band, x, y + 3, x2 - x, rowH - 6);
                using (var mark = new SolidBrush(colors[group]))
                {
                    g.FillRectangle(mark, x, y + 2, 2, rowH - 4);
                    var clip = g.Clip; // long labels stay inside their own cue
                    // Camera labels are clipped to the band (at least 30 px); other groups allow
                    // at least 110 px so short cues still show a name. The previous clip is
                    // restored after drawing.
                    g.SetClip(new Rectangle(x + 3, y, group == 0 ? Math.Max(30, x2 - x - 4) : Math.Max(110, x2 - x - 4), rowH));
                    g.DrawString(entry.Name, labelFont, mark, x + 4, y + rowH / 2 - 7);
                    g.Clip = clip;
                }
            }
            // With AutoShow on, each group that has no cues of its own shows "(auto)" at the left
            // of its row.
            if (project.AutoShow)
                for (int group = 0; group < 4; group++)
                    if (!project.Show.Any(c => ShowCatalog.Group(c.Cue) == group))
                        g.DrawString("(auto)", labelFont, labelBrush, 112, RULER + (SHOW_ROW + group) * rowH + rowH / 2 - 7);
            // Cursor.
            int cx = SecondsToX(CursorSeconds);
            g.DrawLine(Pens.White, cx, 0, cx, Height);
            // The time readout clamps negative cursor times to 0:00 but prints the bar unclamped.
            g.DrawString(TimeSpan.FromSeconds(Math.Max(0, CursorSeconds)).ToString(@"m\:ss\.ff")
                + "  bar " + editor.SecondsToBar(CursorSeconds).ToString("0.00"),
                labelFont, Brushes.White, cx + 3, Height - 15);
        }
    }

    /// <summary>
    /// Draws one note spanning pixels x..x2 in the row whose top is y and height rh. The shape
    /// depends on the note type.
    /// </summary>
    static void DrawNote(Graphics g, Font font, SongNote n, int x, int x2, int y, int rh)
    {
        int cy = y + rh / 2;
        if (SongExport.IsGuitar(n.Type))
        {
            int fret = SongExport.GuitarFret(n.Type);
            var c = FRETS[fret];
            // Fret index 5 is star power, drawn as a labelled band instead of a gem.
            if (fret == 5) // star power: draw over the whole lane
            {
                using (var b = new SolidBrush(Color.FromArgb(80, c))) g.FillRectangle(b, x, y + 3, Math.Max(6, x2 - x), rh - 6);
                using (var pen = new Pen(c)) g.DrawRectangle(pen, x, y + 3, Math.Max(6, x2 - x), rh - 6);
                g.DrawString("star power", font, Brushes.White, x + 3, y + rh / 2 - 7);
                return;
            }
            using (var brush = new SolidBrush(c))
            {
                // A sustain bar is drawn only when the span is wider than 10 px, so short taps
                // show as a plain gem.
                if (x2 - x > 10) // hold sustain
                    using (var hold = new SolidBrush(Color.FromArgb(140, c))) g.FillRectangle(hold, x, cy - 3, x2 - x, 6);
                // OnMouseUp sets Text to "hopo" when Shift is held at release.
                int r = n.Text == "hopo" ? 5 : 7; // hammer-ons draw smaller with a ring
                g.FillEllipse(brush, x - r, cy - r, 2 * r, 2 * r);
                if (n.Text == "hopo") g.DrawEllipse(Pens.White, x - r - 1, cy - r - 1, 2 * r + 2, 2 * r + 2);
            }
            return;
        }
        // Left-side, green-deck and green-effect types share green; their right and blue
        // counterparts share blue; unlisted types draw grey.
        var color = n.Type == TAP_GREEN || n.Type == UP_GREEN || n.Type == DOWN_GREEN || n.Type == ANY_GREEN
                 || n.Type == CF_LEFT || n.Type == SPIKE_LEFT || n.Type == FX_GREEN || n.Type == FREE_SCRATCH_GREEN
                  ? GREEN
           : n.Type == TAP_BLUE || n.Type == UP_BLUE || n.Type == DOWN_BLUE || n.Type == ANY_BLUE
                 || n.Type == CF_RIGHT || n.Type == SPIKE_RIGHT || n.Type == FX_BLUE || n.Type == FREE_SCRATCH_BLUE
                  ? BLUE
           : n.Type == TAP_RED ? RED
           : n.Type == EUPHORIA ? Color.FromArgb(120, 210, 255)
           : n.Type == FREESTYLE_SOUND ? Color.FromArgb(240, 160, 40)
           : n.Type == FREESTYLE_CF ? Color.FromArgb(190, 120, 255)
           : Color.FromArgb(200, 200, 200);
        using (var brush = new SolidBrush(color))
        {
            switch (n.Type)
            {
                case TAP_GREEN: case TAP_BLUE: case TAP_RED:
                    // A tap wider than 10 px also shows its hold.
                    if (x2 - x > 10) // hold sustain
                        using (var hold = new SolidBrush(Color.FromArgb(140, color))) g.FillRectangle(hold, x, cy - 3, x2 - x, 6);
                    g.FillEllipse(brush, x - 7, cy - 7, 14, 14); // tap note
                    break;
                case FREE_SCRATCH_GREEN: case FREE_SCRATCH_BLUE:
                    // Freestyle scratches draw as a labelled box at least 6 px wide.
                    using (var hold = new SolidBrush(Color.FromArgb(90, color)))
                        g.FillRectangle(hold, x, cy - 8, Math.Max(6, x2 - x), 16);
                    using (var pen = new Pen(color)) g.DrawRectangle(pen, x, cy - 8, Math.Max(6, x2 - x), 16);
                    g.DrawString("free", font, Brushes.White, x + 2, cy - 7);
                    break;
                case UP_GREEN:
                case UP_BLUE: g.FillPolygon(brush, new[] { new Point(x, cy - 9), new Point(x - 7, cy + 6), new Point(x + 7, cy + 6) }); break; // ▲
                case DOWN_GREEN:
                case DOWN_BLUE: g.FillPolygon(brush, new[] { new Point(x, cy + 9), new Point(x - 7, cy - 6), new Point(x + 7, cy - 6) }); break; // ▼
                case ANY_GREEN:
                case ANY_BLUE:
                    g.FillPolygon(brush, new[] { new Point(x, cy - 9), new Point(x + 7, cy), new Point(x, cy + 9), new Point(x - 7, cy) }); break; // ◆
                case FREESTYLE_CF:
                    // A freestyle crossfade fills the whole row height for its span.
                    using (var fb = new SolidBrush(Color.FromArgb(80, color))) g.FillRectangle(fb, x, y + 3, Math.Max(6, x2 - x), rh - 6);
                    using (var pen = new Pen(color)) g.DrawRectangle(pen, x, y + 3, Math.Max(6, x2 - x), rh - 6);
                    g.DrawString("free crossfade", font, Brushes.White, x + 3, y + rh / 2 - 7);
                    break;
                case CF_RIGHT: case CF_MIDDLE: case CF_LEFT:
                    g.FillRectangle(brush, x, y + 4, 3, rh - 8);
                    // L, C or R marks the crossfader position.
                    g.DrawString(n.Type == CF_LEFT ? "L" : n.Type == CF_MIDDLE ? "C" : "R", font, brush, x + 4, y + 4);
                    break;
                case SPIKE_LEFT:
                case SPIKE_RIGHT:
                case SPIKE_MIDDLE:
                    g.FillRectangle(brush, x - 1, y + 2, 3, rh - 4);
                    // Spike labels sit near the bottom of the row so they do not overlap the
                    // crossfade letters at the top.
                    g.DrawString(n.Type == SPIKE_LEFT ? "spike L" : n.Type == SPIKE_RIGHT ? "spike R" : "spike C", font, brush, x + 3, y + rh - 16);
                    break;
                default: // effect spans, euphoria and freestyle sounds
                    using (var band = new SolidBrush(Color.FromArgb(110, color)))
                        g.FillRectangle(band, x, y + 6, x2 - x, rh - 12);
                    // For freestyle sounds, Text "1" shows 2 and "3" shows 3; anything else, null
                    // included, shows 1.
                    var label = n.Type == FX_GREEN ? "FX green" : n.Type == FX_BLUE ? "FX blue"
                        : n.Type == FX_ALL ? "FX all" : n.Type == EUPHORIA ? "Euphoria"
                        : n.Type == FREESTYLE_SOUND ? "Freestyle sound " + (n.Text == "1" ? "2" : n.Text == "3" ? "3" : "1") : "";
                    g.DrawString(label, font, Brushes.White, x + 3, y + 7);
                    break;
            }
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if ((ModifierKeys & Keys.Control) != 0)
        {
            // Ctrl+wheel keeps the time under the mouse fixed. At x = 350 with viewStart 5 and 120
            // px/s, the anchor is 7 s; zooming in to 150 px/s gives viewStart 7 - 240 / 150 = 5.4.
            double anchor = XToSeconds(e.X);
            // Each notch multiplies the zoom by 1.25 or 0.8, within 10..2000.
            pxPerSecond = Math.Max(10, Math.Min(2000, pxPerSecond * (e.Delta > 0 ? 1.25 : 0.8)));
            viewStart = anchor - (e.X - 110) / pxPerSecond;
        }
        else viewStart = Math.Max(-2, viewStart - e.Delta / 120.0 * 150 / pxPerSecond);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Takes keyboard focus on any click so Space reaches this control.
        Focus();
        int row = RowAt(e.Y);
        var project = editor.Project;
        int laneDeck = row >= 0 ? LaneDeck(row) : -1;
        // The volume strip responds only on deck lanes with audio, over SPEAKER_X - 3 to SLIDER_X1
        // + 6.
        if (laneDeck >= 0 && e.X >= SPEAKER_X - 3 && e.X < SLIDER_X1 + 6 && editor.Stem(laneDeck) != null)
        {
            // For the right-click solo, others is true when this deck is on and every other deck
            // is off or has no stem. Soloing again then turns every deck back on; otherwise only
            // this deck stays on.
            if (e.X < SLIDER_X0 - 3) // speaker: left toggles this deck, right solos it (again: all decks back on)
            {
                if (e.Button == MouseButtons.Right)
                {
                    bool others = editor.layerOn[laneDeck] && Enumerable.Range(0, 4)
                        .All(d => d == laneDeck || !editor.layerOn[d] || editor.Stem(d) == null);
                    for (int d = 0; d < 4; d++) editor.layerOn[d] = others || d == laneDeck;
                }
                else editor.layerOn[laneDeck] = !editor.layerOn[laneDeck];
                editor.ApplyVolumes();
                editor.LayersChanged();
                Invalidate();
            }
            else
            {
                // The slider keeps following the mouse in OnMouseMove until OnMouseUp clears
                // volumeDrag.
                volumeDrag = laneDeck; // drag the slider
                SetVolumeAt(laneDeck, e.X);
            }
            return;
        }
        // The ruler handles markers with the section tool, or right-clicks with any tool.
        if (e.Y < RULER && e.X >= 110 && (editor.ToolKind == "section" || e.Button == MouseButtons.Right))
        {
            double sectionBar = Snap(editor.SecondsToBar(XToSeconds(e.X)));
            // Picks the marker nearest in pixels; it counts as hit only within 8 px.
            var marker = project.Notes.Where(n => n.Type == SECTION)
                .OrderBy(n => Math.Abs(SecondsToX(editor.BarToSeconds(n.Bar)) - e.X)).FirstOrDefault();
            bool atMarker = marker != null && Math.Abs(SecondsToX(editor.BarToSeconds(marker.Bar)) - e.X) < 8;
            // A right-click on the ruler deletes a marker only when one is within 8 px, and
            // otherwise does nothing.
            if (e.Button == MouseButtons.Right) { if (atMarker) { project.Notes.Remove(marker); editor.RefreshViews(); } return; }
            string name = editor.AskText(atMarker ? "Rename the section" : "Section name (e.g. Intro, Verse 1, Chorus)", atMarker ? marker.Text : "");
            // A cancelled or empty name leaves the chart unchanged.
            if (string.IsNullOrEmpty(name)) return;
            if (atMarker) marker.Text = name;
            else project.Notes.Add(new SongNote { Bar = Math.Max(0, sectionBar), Type = SECTION, Text = name });
            editor.RefreshViews();
            return;
        }
        // Clicks in the label column or below the last row do nothing. A left-click on the ruler
        // with a non-section tool moves the cursor.
        if (e.X < 110 || row < 0)
        {
            if (e.Y < RULER && e.X >= 110) { CursorSeconds = XToSeconds(e.X); editor.RefreshViews(); }
            return;
        }
        double bar = Snap(editor.SecondsToBar(XToSeconds(e.X)));
        // On deck and guitar rows, a left press within 6 px of a note's end starts a resize
        // instead of a placement.
        if (e.Button == MouseButtons.Left && (row < SHOW_ROW || row >= GUITAR_ROW))
        {
            var end = EndAt(e.X, row);
            if (end != null) { resizing = end; return; } // drag an end to stretch or shrink
        }
        if (row >= GUITAR_ROW) // guitar lanes + star power
        {
            if (e.Button == MouseButtons.Right)
            {
                // A right-click inside a hold wider than 8 px counts as distance 0; otherwise the
                // distance to the note start is used. Only the nearest note within 12 px is
                // deleted.
                SongNote gn = null; double gd = 12;
                foreach (var nn in project.Notes)
                    if (Row(nn.Type) == row)
                    {
                        int gx0 = SecondsToX(editor.BarToSeconds(nn.Bar)), gx1 = SecondsToX(editor.BarToSeconds(nn.Bar + nn.Length));
                        double gdn = e.X >= gx0 && e.X <= gx1 && gx1 - gx0 > 8 ? 0 : Math.Abs(e.X - gx0);
                        if (gdn < gd) { gd = gdn; gn = nn; }
                    }
                if (gn != null) { project.Notes.Remove(gn); editor.RefreshViews(); }
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (editor.ToolKind != "guitar") { editor.Say("Pick the Guitar tool to place guitar notes (drag to hold one; Shift-click: a hammer-on)."); return; }
            // The note is created in OnMouseUp, where the drag length and Shift are known.
            dragFrom = e.X; dragRow = row; // Guitar tool: drag to hold, Shift for hammer-on
            return;
        }
        if (row >= SHOW_ROW)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Deletes the cue starting nearest the click within 12 px. On the camera row, it
                // falls back to the camera running at that bar (the latest start at or before it).
                ShowCue sc = null; double sd = 12;
                foreach (var c in project.Show)
                    if (ShowCatalog.Group(c.Cue) == row - SHOW_ROW)
                    {
                        double d = Math.Abs(e.X - SecondsToX(editor.BarToSeconds(c.Bar)));
                        if (d < sd) { sd = d; sc = c; }
                    }
                if (sc == null && row == SHOW_ROW)
                    sc = project.Show.Where(c => ShowCatalog.Group(c.Cue) == 0 && c.Bar <= bar)
                                     .OrderBy(c => c.Bar).LastOrDefault(); // camera runs to the next one
                if (sc != null) { project.Show.Remove(sc); editor.RefreshViews(); }
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            // Placement needs both the show tool and a selected cue.
            if (editor.ToolKind != "show" || editor.ShowTool == null)
            { editor.Say("Pick a show cue in the Show list (cameras, lights, pyro and screens, crowd), then click its row. Drag for a longer one."); return; }
            // The cue's group, not this row, decides where it lands (see OnMouseUp).
            dragFrom = e.X; dragRow = row; // drag to set the length; click places one cue
            return;
        }
        if (e.Button == MouseButtons.Right)
        {
            // Same nearest-note rule as the guitar lanes: 12 px, with a click inside a long hold
            // counting as 0.
            SongNote target = null; int best = 12; // px
            foreach (var n in project.Notes)
                if (Row(n.Type) == row)
                {
                    int nx = SecondsToX(editor.BarToSeconds(n.Bar));
                    int nx2 = SecondsToX(editor.BarToSeconds(n.Bar + n.Length));
                    int d = e.X >= nx && e.X <= nx2 && nx2 - nx > 8 ? 0 : Math.Abs(e.X - nx);
                    if (d < best) { best = d; target = n; }
                }
            if (target != null) { project.Notes.Remove(target); editor.RefreshViews(); }
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        var tool = editor.ToolKind;
        int type = -1;
        // Scratch tools only place on the green and blue rows.
        if ((row == 0 || row == 2) && (tool == "any" || tool == "up" || tool == "down"))
            type = tool == "any" ? (row == 0 ? ANY_GREEN : ANY_BLUE)
                 : tool == "up" ? (row == 0 ? UP_GREEN : UP_BLUE)
                 : (row == 0 ? DOWN_GREEN : DOWN_BLUE);
        else if (row == 3 && (tool == "cfl" || tool == "cfc" || tool == "cfr"))
            type = tool == "cfl" ? CF_LEFT : tool == "cfc" ? CF_MIDDLE : CF_RIGHT;
        else if (row == 3 && tool == "spike")
        {
            // Spikes use the row's top half for left and the bottom half for right; Shift gives
            // middle.
            int ry = RULER + row * RowHeight;
            type = (ModifierKeys & Keys.Shift) != 0 ? SPIKE_MIDDLE
                 : e.Y < ry + RowHeight / 2 ? SPIKE_LEFT : SPIKE_RIGHT;
        }
        else if ((row <= 2 && tool == "tap") || ((row == 0 || row == 2) && tool == "fscratch")
                                              || (row == 3 && tool == "ffade") || (row == 4 && tool == "fx")
                                              || (row == 5 && (tool == "euph" || tool == "free")))
        { dragFrom = e.X; dragRow = row; return; } // tap: drag to hold
        // Any tool and row pair not matched above ends here with a hint; nothing is placed.
        if (type < 0)
        { editor.Say(tool == "section" ? "Section names go on the top ruler: click it where the section starts." : "That tool goes on another row: taps on the three lanes (drag to hold), scratches and freestyle scratches on green / blue, crossfades, spikes and freestyle crossfades on the crossfader row, effects on the effects row, euphoria / freestyle on the last row."); return; }
        // Taps get a short length, scratches at least a sixteenth; the rest none.
        double len = type <= ANY_BLUE ? (type <= TAP_RED ? 1.0 / 32 : Math.Max(editor.SnapBars, 1.0 / 16)) : 0;
        // Removing a note already in this row at this bar keeps repeated clicks from stacking.
        // Scratches get at least 1/16 bar, for example 0.25 when SnapBars is 0.25; crossfades and
        // spikes get length 0.
        project.Notes.RemoveAll(n => Row(n.Type) == row && Math.Abs(n.Bar - bar) < 1e-6);
        project.Notes.Add(new SongNote { Bar = bar, Type = type, Length = len });
        editor.RefreshViews();
    }

    // Which note's end sits at this x (for drag-to-resize).
    SongNote EndAt(int x, int row)
    {
        // Only notes at least 0.05 bar long have a grabbable end, within 6 px. The first match in
        // list order wins.
        foreach (var n in editor.Project.Notes)
            if (Row(n.Type) == row && n.Length >= 0.05)
            {
                int ex = SecondsToX(editor.BarToSeconds(n.Bar + n.Length));
                if (Math.Abs(x - ex) <= 6) return n;
            }
        return null;
    }

    /// <summary>
    /// Deck whose slider is being dragged, -1 when none.
    /// </summary>
    int volumeDrag = -1;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A slider drag takes priority over everything else while the button is held.
        if (volumeDrag >= 0) { SetVolumeAt(volumeDrag, e.X); return; }
        if (resizing != null)
        {
            double end = Snap(editor.SecondsToBar(XToSeconds(e.X)));
            // The length has a floor of 1/32 bar, so dragging the end left of the start does not
            // go to zero or below. With Bar 2 and a snapped end of 1.5, the length becomes 1/32.
            resizing.Length = Math.Max(1.0 / 32, end - resizing.Bar);
            editor.RefreshViews();
            return;
        }
        int row = RowAt(e.Y);
        // Shows a resize cursor over grabbable note ends on deck and guitar rows.
        Cursor = row >= 0 && (row < SHOW_ROW || row >= GUITAR_ROW) && EndAt(e.X, row) != null ? Cursors.SizeWE : Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Releases are checked in the order slider drag, resize, then pending placement; each ends
        // the gesture.
        if (volumeDrag >= 0) { volumeDrag = -1; return; }
        if (resizing != null) { resizing = null; editor.RefreshViews(); return; }
        if (dragFrom < 0) return;
        var project = editor.Project;
        if (dragRow >= GUITAR_ROW)
        {
            // Taking the min and max of the press and release points lets a drag run leftward too.
            double from = Snap(editor.SecondsToBar(XToSeconds(Math.Min(dragFrom, e.X))));
            double to = Snap(editor.SecondsToBar(XToSeconds(Math.Max(dragFrom, e.X))));
            // A movement under 5 px counts as a click, which places the note at the press point.
            bool click = Math.Abs(e.X - dragFrom) < 5;
            if (click) from = Snap(editor.SecondsToBar(XToSeconds(dragFrom)));
            int fret = dragRow - GUITAR_ROW;
            // For example, difficulty 3 and fret 2 give type 2032.
            int gtype = GUITAR0 + GuitarDiff * 10 + fret;
            dragFrom = -1;
            if (fret == 5) // star power runs like an effect while held
            {
                // A click or a span under a quarter bar becomes one bar. Star-power spans of this
                // difficulty that overlap the new one are removed first.
                if (click || to - from < 1.0 / 4) to = from + 1;
                project.Notes.RemoveAll(n => n.Type == gtype && n.Bar < to - 1e-6 && n.Bar + n.Length > from + 1e-6);
                project.Notes.Add(new SongNote { Bar = Math.Max(0, from), Type = gtype, Length = to - from });
            }
            else
            {
                // Replaces a note of the same type at the same bar. A drag of at least 1/16 bar
                // becomes a hold, otherwise 1/32; Shift is read at release.
                project.Notes.RemoveAll(n => n.Type == gtype && Math.Abs(n.Bar - from) < 1e-6);
                project.Notes.Add(new SongNote { Bar = Math.Max(0, from),
                    Type = gtype, Length = !click && to - from >= 1.0 / 16 ? to - from : 1.0 / 32,
                    Text = (ModifierKeys & Keys.Shift) != 0 ? "hopo" : null });
            }
            editor.RefreshViews();
            return;
        }
        if (dragRow >= SHOW_ROW)
        {
            var tool = editor.ShowTool;
            double from = Snap(editor.SecondsToBar(XToSeconds(Math.Min(dragFrom, e.X))));
            double to = Snap(editor.SecondsToBar(XToSeconds(Math.Max(dragFrom, e.X))));
            bool click = Math.Abs(e.X - dragFrom) < 5;
            dragFrom = -1;
            if (tool == null) return;
            // The group comes from the selected cue, so a cue dropped on another show row still
            // lands on its own group's row.
            int group = Array.IndexOf(ShowCatalog.GROUPS, tool.Group);
            // A click gives the cue its catalog length; a drag sets its own.
            project.Show.RemoveAll(c => ShowCatalog.Group(c.Cue) == group && Math.Abs(c.Bar - from) < 1e-6);
            // Replaces a cue of the same group at the same bar. A click or a drag under 1/32 bar
            // takes the catalog length.
            project.Show.Add(new ShowCue { Bar = Math.Max(0, from), Cue = tool.Key,
                Length = click || to - from < 1.0 / 32 ? tool.Length : to - from });
            // Tells the user when the cue landed on a different row from the one clicked.
            if (dragRow != SHOW_ROW + group)
                editor.Say(tool.Name + " went on the " + ShowCatalog.GROUPS[group] + " row.");
            editor.RefreshViews();
            return;
        }
        double start = Snap(editor.SecondsToBar(XToSeconds(Math.Min(dragFrom, e.X))));
        double stop = Snap(editor.SecondsToBar(XToSeconds(Math.Max(dragFrom, e.X))));
        if (dragRow <= 2)
        {
            // A drag of at least 5 px and 1/16 bar makes a hold of the dragged span. Otherwise a
            // tap gets 1/32 and a free scratch gets max(SnapBars, 1/8).
            bool scratched = Math.Abs(e.X - dragFrom) >= 5 && stop - start >= 1.0 / 16;
            int type = editor.ToolKind == "fscratch"
                ? (dragRow == 0 ? FREE_SCRATCH_GREEN : FREE_SCRATCH_BLUE)
                : dragRow == 0 ? TAP_GREEN : dragRow == 1 ? TAP_RED : TAP_BLUE;
            // A click uses the snapped press point; a drag starts at the earlier end.
            double barAt = Math.Abs(e.X - dragFrom) < 5 ? Snap(editor.SecondsToBar(XToSeconds(dragFrom))) : start;
            project.Notes.RemoveAll(n => Row(n.Type) == dragRow && Math.Abs(n.Bar - barAt) < 1e-6);
            project.Notes.Add(new SongNote { Bar = barAt, Type = type,
                Length = scratched ? stop - start : type >= FREE_SCRATCH_GREEN ? Math.Max(editor.SnapBars, 0.125) : 1.0 / 32 });
            dragFrom = -1;
            editor.RefreshViews();
            return;
        }
        // For example, a click at bar 4 gives a span from 4 to 5.
        if (stop - start < 0.25) stop = start + 1; // a click still gets a readable default length
        if (dragRow == 3)
        {
            // Freestyle crossfades overlapping the new span are removed, so the row never shows
            // two over the same time.
            project.Notes.RemoveAll(n => n.Type == FREESTYLE_CF && n.Bar < stop - 1e-6 && n.Bar + n.Length > start + 1e-6);
            project.Notes.Add(new SongNote { Bar = start, Type = FREESTYLE_CF, Length = stop - start });
            dragFrom = -1; editor.RefreshViews(); return;
        }
        int spanType;
        if (dragRow == 4)
        {
            // Uses the release point's y: the top half gives green, the bottom half blue, and
            // Shift gives all. Effect, euphoria and freestyle-sound spans are added without
            // removing existing ones.
            int ry = RULER + dragRow * RowHeight;
            spanType = (ModifierKeys & Keys.Shift) != 0 ? FX_ALL
                 : e.Y < ry + RowHeight / 2 ? FX_GREEN : FX_BLUE;
        }
        else spanType = editor.ToolKind == "euph" ? EUPHORIA : FREESTYLE_SOUND;
        // Freestyle sounds store editor.FreeSound in Text, which DrawNote reads for the label.
        project.Notes.Add(new SongNote { Bar = start, Type = spanType, Length = stop - start,
                                         Text = spanType == FREESTYLE_SOUND ? editor.FreeSound : null });
        dragFrom = -1;
        editor.RefreshViews();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Reports Space as an input key, so the control receives it in its key events.
        return keyData == Keys.Space || base.IsInputKey(keyData);
    }
}
