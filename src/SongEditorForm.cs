/*
 * Runs a Windows Forms editor that keeps one SongProject, lays out the notes placed against the
 * loaded deck MP3s on a timeline and a highway, plays those MP3s through MCI command strings and
 * writes the finished song into custom song folders. FromFields copies the text and number boxes
 * into the project and ToFields copies the project back, so every load, save, import and export
 * passes through one of them. Playback starts the MCI deck aliases together and then tracks the
 * cursor with a stopwatch that re-syncs to the MCI position. A 30 ms timer moves the cursor, fires
 * freestyle samples crossed since the last tick and redraws both views.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// The song editor: place taps, scratches, crossfades, spikes and show cues against
// an MP3, and export the result as a DJ Hero 2 song.
class SongEditorForm : Form
{
    /// <summary>
    /// Root folder for DJ Hero 2 exports; Export combines it with the cleaned mix name to get the
    /// song's folder.
    /// </summary>
    private readonly string customSongsDir;
    /// <summary>
    /// The document being edited; replaced wholesale by New and Open, so code must read it through
    /// this field, not a saved reference.
    /// </summary>
    private SongProject project = new SongProject();
    /// <summary>
    /// Path the project was last opened from or saved to; null until then, which makes SaveProject
    /// ask for a file and makes Export skip its quiet save.
    /// </summary>
    private string projectPath;
    // One MP3 per deck (left, middle, right) plus an optional red layer that rides
    // over its assigned deck. All separate files, played mixed together.
    private Mp3Stem green, blue, red, guitar;
    /// <summary>
    /// Indexed by deck number 0 to 3, the same order as Stem, layerOn and layerVolume.
    /// </summary>
    private static readonly string[] LAYER_NAMES = { "Green deck", "Blue deck", "Red layer", "Guitar" };
    // finds DJ Hero 1's custom songs folder; null if DJ Hero isn't found
    public Func<string> Djh1SongsDir;
    /// <summary>
    /// Handed to the 3D venue view along with ToolsDir; this form does not run it itself.
    /// </summary>
    public string PythonExe = "python";
    public string ToolsDir;
    /// <summary>
    /// Not called anywhere in this form.
    /// </summary>
    public Func<string> Djh1X360;
    /// <summary>
    /// Game data folder given to GameArt.Load and to the 3D venue view.
    /// </summary>
    private string x360Dir;
    private CheckBox djh1Box, guitarBox;
    private ComboBox guitarDiffBox;

    /// <summary>
    /// Owns the cursor position in seconds; CursorSeconds, the slider and playback all read and
    /// write it.
    /// </summary>
    private readonly Timeline timeline;
    private readonly Highway highway;
    /// <summary>
    /// Scrub bar in tenths of a second: 2400 covers the 240 s used when no deck is loaded, and
    /// RefreshViews resizes it once a song is.
    /// </summary>
    private readonly TrackBar slider;
    private readonly TextBox nameBox, artistBox, greenSongBox, blueSongBox;
    private readonly NumericUpDown bpmBox, offsetBox;
    private readonly NumericUpDown speedBox;
    private readonly ComboBox snapBox, showBox, speedPlayBox;
    private CheckBox oneSongBox;
    private Button blueButton;
    private readonly CheckBox autoShowBox;
    private RadioButton showRadio;
    private readonly Label status;
    /// <summary>
    /// Redraw and freestyle-sound tick, about 33 times a second while playing; it also keeps
    /// redrawing after the Tick handler's playing check fails, until StopPlay stops it.
    /// </summary>
    private readonly Timer playTimer = new Timer() { Interval = 30 };
    private bool playing;
    public int Tool;                  // what row a click places with
    public string ToolKind = "tap";   // tap/scratch/crossfade/spike/panel
    private ComboBox freeSoundBox;
    /// <summary>
    /// Starts at -1 so FreestyleSoundsBetween ignores the first window until TogglePlay sets it.
    /// </summary>
    private double lastTick = -1;     // playback position of the last tick
    // the layers - extra MP3s layered over the main song, soloed for cleaning
    // notes up. Only what you hear here; the exported song has all of them.
    public readonly int[] layerVolume = { 100, 100, 100, 100 };
    /// <summary>
    /// Mute switches per deck; a muted deck is sent volume 0 rather than being paused, so it stays
    /// in step with the others.
    /// </summary>
    public readonly bool[] layerOn = { true, true, true, true };
    /// <summary>
    /// The single Layers window; ShowLayers reuses it while it is not disposed.
    /// </summary>
    private Form layersForm;
    /// <summary>
    /// The Layers window's refresh action, kept so LayersChanged can call it from outside that
    /// window.
    /// </summary>
    private Action layersRefresh;
    /// <summary>
    /// Measures real time since playback started or last re-synced; PlaySeconds scales it by the
    /// playback speed.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch playClock = new System.Diagnostics.Stopwatch();
    /// <summary>
    /// Song position in seconds that the stopwatch counts from; moved on every re-sync and speed
    /// change.
    /// </summary>
    private double playFrom;

    /// <summary>
    /// Opens the editor without a game data folder.
    /// </summary>
    public SongEditorForm(string customSongsDir) : this(customSongsDir, null) { }

    public SongEditorForm(string customSongsDir, string x360)
    {
        this.customSongsDir = customSongsDir;
        // Art is loaded before any control is built, so views created below can draw with it.
        GameArt.Load(x360);
        x360Dir = x360;
        Text = "DJ Hero 2 song editor";
        Width = 1280;
        Height = 720;
        StartPosition = FormStartPosition.CenterScreen;
        // Lets the form's KeyDown see Space before the focused control does.
        KeyPreview = true;

        var main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1 };
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(main);

        var top1 = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        // New asks first when there is work to lose, stops the decks while their players are still
        // known, drops every stem and the project path, then ToFields resets every box to the
        // fresh project.
        top1.Controls.Add(Btn("New", () => { if (Confirm()) { StopPlay(); project = new SongProject(); guitar = null; green = blue = red = null; projectPath = null; ToFields(); } }));
        top1.Controls.Add(Btn("Open project...", OpenProject));
        top1.Controls.Add(Btn("Save project", () => SaveProject(false)));
        top1.Controls.Add(Btn("Green deck MP3...", () => PickMp3(0)));
        blueButton = Btn("Blue deck MP3...", () => PickMp3(1));
        top1.Controls.Add(blueButton);
        oneSongBox = new CheckBox { Text = "One song", AutoSize = true, Padding = new Padding(4, 6, 0, 0) };
        // Ticking switches to one-song mode: the blue deck is turned off and follows the green
        // deck.
        oneSongBox.CheckedChanged += delegate { SetOneSong(oneSongBox.Checked); };
        top1.Controls.Add(oneSongBox);
        top1.Controls.Add(Btn("Red layer MP3 (optional)...", () => PickMp3(2)));
        top1.Controls.Add(new Label { Text = "BPM", AutoSize = true, Padding = new Padding(8, 7, 0, 0) });
        // The range 40 to 300 is the same clamp ToFields applies, because a NumericUpDown rejects
        // a Value outside its Minimum and Maximum.
        bpmBox = new NumericUpDown { Minimum = 40, Maximum = 300, DecimalPlaces = 2, Value = 120, Width = 70 };
        top1.Controls.Add(bpmBox);
        top1.Controls.Add(new Label { Text = "First beat at (s)", AutoSize = true, Padding = new Padding(8, 7, 0, 0) });
        offsetBox = new NumericUpDown { Minimum = 0, Maximum = 60, DecimalPlaces = 3, Increment = 0.01M, Width = 70 };
        top1.Controls.Add(offsetBox);
        top1.Controls.Add(new Label { Text = "Snap", AutoSize = true, Padding = new Padding(8, 7, 0, 0) });
        snapBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
        snapBox.Items.AddRange(new object[] { "1/4", "1/8", "1/16", "1/32", "off" });
        // Index 2 is 1/16, which SnapBars turns into 0.0625 bars.
        snapBox.SelectedIndex = 2;
        top1.Controls.Add(snapBox);
        top1.Controls.Add(Btn("Play / pause (Space)", TogglePlay));
        top1.Controls.Add(new Label { Text = "Speed", AutoSize = true, Padding = new Padding(8, 7, 0, 0) });
        speedPlayBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60 };
        speedPlayBox.Items.AddRange(new object[] { "100%", "75%", "50%", "25%" });
        speedPlayBox.SelectedIndex = 0;
        // Rebases the clock before the speed changes, because PlaySeconds multiplies all elapsed
        // time by the current speed: 10 s played at 100% then switched to 50% would otherwise read
        // as 5 s. Focus returns to the highway so Space still toggles playback.
        speedPlayBox.SelectedIndexChanged += delegate { if (playing) { playFrom = PlaySeconds; playClock.Restart(); } ApplySpeed(); highway.Focus(); };
        top1.Controls.Add(speedPlayBox);
        // the layers - extra MP3s over the song, mixed for the player, soloed for you
        top1.Controls.Add(Btn("Layers...", ShowLayers));
        top1.Controls.Add(Btn("Freestyle sounds...", EditFreestyleSounds));
        top1.Controls.Add(Btn("3D venue view...", () => new VenueViewForm(this, x360Dir, PythonExe, ToolsDir).Show(this)));
        djh1Box = new CheckBox { Text = "DJ Hero 1 too", AutoSize = true, Padding = new Padding(4, 6, 0, 0) };
        // Only the flag is stored; Export decides from it whether to look for DJ Hero 1's folder.
        djh1Box.CheckedChanged += delegate { project.Djh1 = djh1Box.Checked; };
        top1.Controls.Add(djh1Box);
        top1.Controls.Add(Btn("Export song...", Export));
        guitarBox = new CheckBox { Text = "Guitar part (DJ Hero 1)", AutoSize = true, Padding = new Padding(8, 6, 0, 0) };
        guitarBox.CheckedChanged += delegate
        {
            project.HasGuitar = guitarBox.Checked;
            // A guitar part is exported only for DJ Hero 1, so ticking it also ticks and sets the
            // DJ Hero 1 flag.
            if (guitarBox.Checked) { project.Djh1 = true; djh1Box.Checked = true; }
            RefreshViews();
        };
        top1.Controls.Add(guitarBox);
        guitarDiffBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
        guitarDiffBox.Items.AddRange(new object[] { "Easy", "Medium", "Hard", "Expert" });
        guitarDiffBox.SelectedIndex = 3;
        // Index 0 to 3 follows Easy to Expert and is stored on Timeline as a static value rather
        // than in the project.
        guitarDiffBox.SelectedIndexChanged += delegate { Timeline.GuitarDiff = guitarDiffBox.SelectedIndex; RefreshViews(); };
        top1.Controls.Add(guitarDiffBox);
        top1.Controls.Add(Btn("Guitar MP3 (optional)...", () => PickMp3(3)));
        top1.Controls.Add(Btn("Import guitar .chart...", ImportGuitarChart));
        main.Controls.Add(top1);

        var top2 = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        top2.Controls.Add(new Label { Text = "Mix name", AutoSize = true, Padding = new Padding(0, 7, 0, 0) });
        nameBox = new TextBox { Width = 160 };
        top2.Controls.Add(nameBox);
        top2.Controls.Add(new Label { Text = "DJ", AutoSize = true, Padding = new Padding(8, 7, 0, 0) });
        artistBox = new TextBox { Width = 110 };
        top2.Controls.Add(artistBox);
        top2.Controls.Add(new Label { Text = "Green song (Artist - Title)", AutoSize = true, Padding = new Padding(8, 7, 0, 0) });
        greenSongBox = new TextBox { Width = 170 };
        top2.Controls.Add(greenSongBox);
        top2.Controls.Add(new Label { Text = "Blue song", AutoSize = true, Padding = new Padding(8, 7, 0, 0) });
        blueSongBox = new TextBox { Width = 170 };
        top2.Controls.Add(blueSongBox);
        top2.Controls.Add(new Label { Text = "Deck speed", AutoSize = true, Padding = new Padding(8, 7, 0, 0) });
        // Deck speed lives only in this box until FromFields copies it into the project.
        speedBox = new NumericUpDown { Minimum = 1, Maximum = 5, DecimalPlaces = 1, Increment = 0.1M, Value = 2, Width = 50 };
        top2.Controls.Add(speedBox);

        top2.Controls.Add(new Label { Text = "   Tool:", AutoSize = true, Padding = new Padding(8, 7, 0, 0) });
        // Each pair is a button caption and the ToolKind string that PlaceAt switches on.
        foreach (string[] t in new[] { new[] { "Tap", "tap" }, new[] { "Scratch (any)", "any" }, new[] { "Scratch up", "up" },
            new[] { "Scratch down", "down" }, new[] { "Crossfade L", "cfl" }, new[] { "Crossfade C", "cfc" },
            new[] { "Crossfade R", "cfr" }, new[] { "Spike", "spike" }, new[] { "Effects", "fx" }, new[] { "Euphoria", "euph" }, new[] { "Freestyle", "free" },
            new[] { "Freestyle scratch", "fscratch" }, new[] { "Freestyle crossfade", "ffade" }, new[] { "Guitar", "guitar" },
            new[] { "Section name", "section" } })
        {
            // Copied into a loop-local variable so each button's handler keeps its own kind.
            string kind = t[1];
            var rb = new RadioButton { Text = t[0], AutoSize = true, Checked = kind == "tap", Padding = new Padding(2, 4, 0, 0) };
            // Only the button being checked sets the tool; the one being unchecked fires too and
            // is ignored.
            rb.CheckedChanged += (s, args) => { if (((RadioButton)s).Checked) ToolKind = kind; };
            top2.Controls.Add(rb);
        }
        showRadio = new RadioButton { Text = "Show:", AutoSize = true, Padding = new Padding(8, 4, 0, 0) };
        showRadio.CheckedChanged += (s, args) => { if (((RadioButton)s).Checked) ToolKind = "show"; };
        top2.Controls.Add(showRadio);
        showBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 290, MaxDropDownItems = 30 };
        foreach (ShowEntry e in ShowCatalog.All) showBox.Items.Add(e);
        showBox.SelectedIndex = 0;
        // Picking a cue from the list also selects the Show tool, so the next click places that
        // cue.
        showBox.SelectedIndexChanged += delegate { showRadio.Checked = true; };
        top2.Controls.Add(showBox);
        autoShowBox = new CheckBox { Text = "Auto show (where none placed)", AutoSize = true, Checked = true, Padding = new Padding(8, 4, 0, 0) };
        autoShowBox.CheckedChanged += delegate { project.AutoShow = autoShowBox.Checked; RefreshViews(); };
        top2.Controls.Add(autoShowBox);

        top2.Controls.Add(new Label { Text = "sound", AutoSize = true, Padding = new Padding(2, 7, 0, 0) });
        freeSoundBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 45 };
        // The three choices map to the sample strings FreeSound returns.
        freeSoundBox.Items.AddRange(new object[] { "1", "2", "3" });
        freeSoundBox.SelectedIndex = 0;
        top2.Controls.Add(freeSoundBox);
        main.Controls.Add(top2);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6 };
        highway = new Highway(this) { Dock = DockStyle.Fill };
        slider = new TrackBar { Dock = DockStyle.Bottom, Minimum = 0, Maximum = 2400, TickStyle = TickStyle.None, SmallChange = 5, LargeChange = 50 };
        // Dragging the bar stops playback and moves the cursor to the bar's value in tenths: 1234
        // puts it at 123.4 s.
        slider.Scroll += delegate { StopPlay(); timeline.CursorSeconds = slider.Value / 10.0; timeline.ShowCursor(); RefreshViews(); };
        split.Panel1.Controls.Add(highway);
        split.Panel1.Controls.Add(slider);
        timeline = new Timeline(this) { Dock = DockStyle.Fill };
        split.Panel2.Controls.Add(timeline);
        main.Controls.Add(split);
        // Set on Load because the split's height is not final while the constructor runs; it gives
        // each half of the window half the height.
        Load += delegate { split.SplitterDistance = (int)(split.Height * 0.5); };

        status = new Label { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(4) };
        main.Controls.Add(status);

        // Tempo and first-beat changes go straight into the project so the views redraw on the new
        // grid at once.
        bpmBox.ValueChanged += delegate { project.Bpm = (double)bpmBox.Value; RefreshViews(); };
        offsetBox.ValueChanged += delegate { project.OffsetSeconds = (double)offsetBox.Value; RefreshViews(); };

        playTimer.Tick += delegate
        {
            if (playing)
            {
                // Read once per tick so the sound window, lastTick and the cursor all agree on the
                // same position.
                double now = PlaySeconds;
                FreestyleSoundsBetween(lastTick, now);
                lastTick = now;
                timeline.CursorSeconds = now;
            }
            RefreshViews();
        };
        KeyDown += delegate(object s, KeyEventArgs e)
        {
            // Space toggles playback everywhere except in a text box, where it must still type a
            // space; SuppressKeyPress keeps buttons from also taking it as a click.
            if (e.KeyCode == Keys.Space && !(ActiveControl is TextBox)) { TogglePlay(); e.Handled = true; e.SuppressKeyPress = true; }
        };
        // Stops the decks and closes every MCI device this form opened, including preview and
        // freestyle clips.
        FormClosing += delegate { StopPlay(); Mci.Send("close all"); };
        ToFields();
        Say("Load the green and blue decks' MP3s, set the BPM and where the first beat is, then click on the lanes to place notes. Right-click deletes.");
    }

    // A line of text from the user, or null if they cancel.
    public string AskText(string title, string value)
    {
        using (var form = new Form { Text = title, Width = 320, Height = 130, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
        {
            var box = new TextBox { Text = value, Left = 10, Top = 12, Width = 285 };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 135, Top = 45, Width = 75 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 220, Top = 45, Width = 75 };
            form.Controls.AddRange(new Control[] { box, ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            return form.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
        }
    }

    /// <summary>
    /// A self-sizing button that runs click when pressed.
    /// </summary>
    private static Button Btn(string text, Action click)
    {
        var b = new Button { Text = text, AutoSize = true };
        b.Click += delegate { click(); };
        return b;
    }

    public void Say(string text) { status.Text = text; }

    // the freestyle sample number that new freestyle notes get
    public string FreeSound { get { return freeSoundBox == null ? "0" : new[] { "0", "1", "3" }[Math.Max(0, freeSoundBox.SelectedIndex)]; } }


    // Plays the samples of the hit notes crossed since the last tick, with the
    // music. Only while playing normally: after a seek or scrub the decks jump, and
    // whatever the ears would still hear of the old place would sound wrong.
    private void FreestyleSoundsBetween(double from, double to)
    {
        // Skips the first tick after a start (from still -1), a backwards jump and any gap over
        // one second.
        if (from < 0 || to <= from || to - from > 1) return;     // phantom hits would be worse than nothing
        foreach (SongNote n in project.Notes)
        {
            int sample;
            // A plain freestyle note carries its sample number in Text, set from FreeSound when
            // placed; an empty Text counts as sample 0.
            if (n.Type == SongExport.FREESTYLE) sample = string.IsNullOrEmpty(n.Text) ? 0 : int.Parse(n.Text);
            else if (n.Type == SongExport.FREE_SCRATCH_G) sample = SongExport.SAMPLE_GREEN;
            else if (n.Type == SongExport.FREE_SCRATCH_B) sample = SongExport.SAMPLE_BLUE;
            else continue;
            // Compared in seconds, not bars, because the window comes from the playback clock.
            double t = BarToSeconds(n.Bar);
            if (t > from && t <= to) PlayFreestyleSound(sample);
        }
    }

    // Plays a freestyle sample: its own sound file if one is set, else a clip of the
    // song - the green deck for the scratch, the blue for the crossfade, and the red
    // layer (or the green deck) for the rest
    private void PlayFreestyleSound(int sample)
    {
        FreestyleSound f = project.FreestyleSounds == null ? null : project.FreestyleSounds.FirstOrDefault(x => x.Sample == sample);
        double len = f != null && f.Length > 0 ? f.Length : 0.75;
        string path;
        double from;
        // A sound file that no longer exists on disk falls back to the song clip rather than
        // failing.
        if (f != null && !string.IsNullOrEmpty(f.File) && File.Exists(f.File)) { path = f.File; from = 0; }
        else
        {
            path = sample == SongExport.SAMPLE_GREEN ? project.GreenMp3                // freestyle scratch rides the green
                : sample == SongExport.SAMPLE_BLUE ? (project.OneSong ? project.GreenMp3 : project.BlueMp3)// freestyle crossfade rides the blue
                : (!string.IsNullOrEmpty(project.RedMp3) && red != null ? project.RedMp3 : project.GreenMp3);
            // An explicit entry gives the clip's start; otherwise SongExport.AutoSeconds picks it
            // from the project.
            from = f != null ? f.Seconds : SongExport.AutoSeconds(project, sample);
        }
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        // One alias per sample, closed and reopened each time, so retriggering a sample cuts off
        // its earlier clip instead of stacking.
        string alias = "fs" + sample;
        Mci.Send("close " + alias);
        Mci.Send("open \"" + path + "\" type mpegvideo alias " + alias);
        Mci.Send("set " + alias + " time format milliseconds");
        int start = (int)(Math.Max(0, from) * 1000);
        // Milliseconds from start: a clip at 12.3 s of 0.75 s plays from 12300 to 13050.
        Mci.Send("play " + alias + " from " + start + " to " + (start + (int)(len * 1000)));
    }

    // Plays an MP3 on its own from a point, for listening to a sound while tuning it.
    private void Preview(string path, double from, double length)
    {
        Mci.Send("close preview");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Say("Nothing to play: load the deck's MP3 or pick a file."); return; }
        Mci.Send("open \"" + path + "\" type mpegvideo alias preview");
        Mci.Send("set preview time format milliseconds");
        int a = (int)(Math.Max(0, from) * 1000);
        int b = a + (int)(Math.Max(0.05, length) * 1000);
        Mci.Send("play preview from " + a + " to " + b);
    }

    // where each freestyle sample's sound comes from: a moment of the song or a file
    private void EditFreestyleSounds()
    {
        if (project.FreestyleSounds == null) project.FreestyleSounds = new List<FreestyleSound>();
        // Nothing is written to the project until OK: each row adds an apply action, and Cancel
        // discards them all.
        using (var form = new Form { Text = "Freestyle sounds", Width = 960, Height = 360, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false })
        {
            // Stops any preview still sounding once the dialog goes.
            form.FormClosed += delegate { Mci.Send("close preview"); };
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, Padding = new Padding(8), AutoScroll = true };
            var applies = new List<Action>();
            grid.Controls.Add(new Label { Text = "Each freestyle sound comes from your song (at a moment) or from a sound file (WAV or MP3). Unset: a clip of the song where it's first used.",
                AutoSize = true, MaximumSize = new System.Drawing.Size(720, 0) }, 0, 0);
            // The explanation spans all seven columns so it sits above the rows.
            grid.SetColumnSpan(grid.GetControlFromPosition(0, 0), 7);
            // One row per sample, in the order of FreestyleSound.SAMPLES, with its caption taken
            // from NAMES at the same index.
            for (int i = 0; i < FreestyleSound.SAMPLES.Length; i++)
            {
                int sample = FreestyleSound.SAMPLES[i];
                int row = i + 1;
                FreestyleSound f = project.FreestyleSounds.FirstOrDefault(x => x.Sample == sample);
                // With no entry, or an entry without a file, the row starts on the song-moment
                // choice.
                var fromSong = new RadioButton { Text = "Song at (s)", AutoSize = true, Checked = f == null || string.IsNullOrEmpty(f.File) };
                var seconds = new NumericUpDown { Minimum = 0, Maximum = 3600, DecimalPlaces = 2, Increment = 0.1M, Width = 70,
                    Value = f != null ? (decimal)Math.Min(3600, Math.Max(0, f.Seconds)) : 0 };
                var cursorHere = new Button { Text = "Cursor", AutoSize = true };
                // Copies the editor's cursor time into the row and selects the song choice.
                cursorHere.Click += delegate { seconds.Value = (decimal)Math.Max(0, Math.Min(3600, CursorSeconds)); fromSong.Checked = true; };
                var fromFile = new RadioButton { Text = "File", AutoSize = true, Checked = f != null && !string.IsNullOrEmpty(f.File) };
                var file = new TextBox { Width = 180, Text = f == null ? "" : f.File ?? "" };
                var browse = new Button { Text = "...", Width = 28 };
                browse.Click += delegate
                {
                    using (var d = new OpenFileDialog { Filter = "Sounds (*.wav;*.mp3)|*.wav;*.mp3" })
                        if (d.ShowDialog(form) == DialogResult.OK) { file.Text = d.FileName; fromFile.Checked = true; }
                };
                var length = new NumericUpDown { Minimum = 0.1M, Maximum = 4, DecimalPlaces = 2, Increment = 0.05M, Width = 55,
                    Value = f != null ? (decimal)Math.Max(0.1, Math.Min(4, f.Length)) : 0.75M };
                // Auto means no entry at all, which PlayFreestyleSound treats as the default clip.
                var unset = new CheckBox { Text = "Auto", AutoSize = true, Checked = f == null };
                var c0 = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                grid.Controls.Add(c0, 0, row);
                var c1 = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                c1.Controls.AddRange(new Control[] { fromSong, seconds, cursorHere });
                grid.Controls.Add(c1, 1, row);
                var c2 = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                c2.Controls.AddRange(new Control[] { fromFile, file, browse });
                grid.Controls.Add(c2, 2, row);
                grid.Controls.Add(new Label { Text = "length (s)", AutoSize = true, Padding = new Padding(4, 6, 0, 0) }, 3, row);
                grid.Controls.Add(length, 4, row);
                grid.Controls.Add(unset, 5, row);
                var play = new Button { Text = "Play", Width = 48 };
                play.Click += delegate
                {
                    // A file choice previews the file from its start; an Auto row previews the
                    // song even if File is picked.
                    if (fromFile.Checked && !unset.Checked) Preview(file.Text, 0, (double)length.Value);
                    else
                    {
                        // Picks the MP3 the same way PlayFreestyleSound does, so the preview
                        // matches what playback and the editor will use.
                        string s = sample == SongExport.SAMPLE_GREEN ? project.GreenMp3 : sample == SongExport.SAMPLE_BLUE ? (project.OneSong ? project.GreenMp3 : project.BlueMp3) : (!string.IsNullOrEmpty(project.RedMp3) && red != null ? project.RedMp3 : project.GreenMp3);
                        double from = unset.Checked ? SongExport.AutoSeconds(project, sample) : (double)seconds.Value;
                        Preview(s, from, (double)length.Value);
                    }
                };
                c0.Controls.Add(play);
                c0.Controls.Add(new Label { Text = FreestyleSound.NAMES[i], AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
                // The two radio buttons sit in different panels, so WinForms does not group them;
                // these handlers make them exclusive by hand and clear Auto when either is chosen.
                fromSong.CheckedChanged += delegate { if (fromSong.Checked) { fromFile.Checked = false; unset.Checked = false; } };
                fromFile.CheckedChanged += delegate { if (fromFile.Checked) { fromSong.Checked = false; unset.Checked = false; } };
                // Any edit of the start time means an explicit entry, so Auto is cleared.
                seconds.ValueChanged += delegate { unset.Checked = false; };
                applies.Add(delegate
                {
                    // Removed first so each sample ends up with at most one entry; an Auto row
                    // leaves none.
                    project.FreestyleSounds.RemoveAll(x => x.Sample == sample);
                    if (unset.Checked) return;
                    // The song moment is stored even for a file entry; File stays null unless File
                    // is picked.
                    project.FreestyleSounds.Add(new FreestyleSound { Sample = sample, File = fromFile.Checked ? file.Text : null,
                        Seconds = (double)seconds.Value, Length = (double)length.Value });
                });
            }
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 80 };
            // Placed in the row after the last sample row.
            grid.Controls.Add(ok, 5, FreestyleSound.SAMPLES.Length + 1);
            form.AcceptButton = ok;
            form.Controls.Add(grid);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                foreach (Action a in applies) a();
                Say("Freestyle sounds set - they go into the song when you export it.");
            }
        }
    }

    // One song: no blue deck - the song's own MP3 (the green deck's) plays on both
    // decks, and blue-lane notes are reach-across and spikes.
    private void SetOneSong(bool on)
    {
        // Turning it on closes the blue player and points blue at the green stem, so Stem(1) and
        // SongSeconds see the one song; turning it off drops that shared reference but does not
        // reopen a blue MP3.
        project.OneSong = on;
        blueButton.Enabled = !on;
        blueSongBox.Enabled = !on;
        if (on)
        {
            StopPlay();
            // Closed because HasPlayer skips deck 1 in this mode and would never pause or play it
            // again.
            Mci.Send("close deck1");
            blue = green;
            project.BlueMp3 = null;
            Say("One song: load it as the green deck's MP3 - it plays on both decks. Put its name as the green song (Artist - Title).");
        }
        else if (blue == green) blue = null;
        RefreshViews();
    }

    public void RefreshViews()
    {
        // The slider works in tenths of a second, with at least 10: a 185.6 s song gives a maximum
        // of 1856.
        int max = (int)Math.Max(10, SongSeconds * 10);
        if (slider.Maximum != max) slider.Maximum = max;
        int val = (int)Math.Max(0, Math.Min(max, timeline.CursorSeconds * 10));
        // Values are set only when they differ, so a redraw does not change the slider when it
        // already agrees.
        if (slider.Value != val) slider.Value = val;
        timeline.Invalidate();
        highway.Invalidate();
    }

    /// <summary>
    /// Setting clamps to 0 to SongSeconds, scrolls the cursor into view and redraws; the getter
    /// reads the timeline as is.
    /// </summary>
    public double CursorSeconds
    {
        get { return timeline.CursorSeconds; }
        set { timeline.CursorSeconds = Math.Max(0, Math.Min(SongSeconds, value)); timeline.ShowCursor(); RefreshViews(); }
    }

    // Places a note on a lane row (0 = green, 1 = middle, 2 = blue) with ToolKind.
    // Returns a message to show, or null.
    public string PlaceAt(int row, double bar, double sectionBars, bool allLanesEffect, bool blueEffect)
    {
        string kind = ToolKind;
        int type = -1;
        double len = 0;
        if (row <= 2 && kind == "tap")
        {
            type = row == 0 ? SongExport.TAP_G : row == 1 ? SongExport.TAP_R : SongExport.TAP_B;
            // A tap is 1/32 bar long.
            len = 0.03125;
        }
        else if ((row == 0 || row == 2) && (kind == "any" || kind == "up" || kind == "down"))
        {
            type = kind == "any" ? (row == 0 ? SongExport.ANY_G : SongExport.ANY_B)
                : kind == "up" ? (row == 0 ? SongExport.UP_G : SongExport.UP_B) : (row == 0 ? SongExport.DOWN_G : SongExport.DOWN_B);
            // A scratch spans one snap step but never less than 1/16 bar, so snap off still gives
            // a visible length.
            len = Math.Max(SnapBars, 0.0625);
        }
        else if (kind == "cfl" || kind == "cfc" || kind == "cfr")
        {
            // Crossfades keep length 0 and go on any lane.
            type = kind == "cfl" ? SongExport.CF_LEFT : kind == "cfc" ? SongExport.CF_CENTRE : SongExport.CF_RIGHT;
        }
        else if (kind == "spike")
        {
            // The blue flag is tested before the all-lanes flag here, the reverse of the effect
            // kinds below.
            type = blueEffect ? SongExport.SPIKE_R : allLanesEffect ? SongExport.SPIKE_C : SongExport.SPIKE_L;
        }
        else if (kind == "fx")
        {
            type = allLanesEffect ? SongExport.FX_ALL : blueEffect ? SongExport.FX_B : SongExport.FX_G;
            len = sectionBars;
        }
        else if (kind == "euph")
        {
            type = SongExport.EUPHORIA;
            len = sectionBars;
        }
        else if (kind == "free")
        {
            type = SongExport.FREESTYLE;
            len = sectionBars;
        }
        else if ((row == 0 || row == 2) && kind == "fscratch")
        {
            type = row == 0 ? SongExport.FREE_SCRATCH_G : SongExport.FREE_SCRATCH_B;
            // A freestyle scratch spans a snap step with 1/8 bar as its floor.
            len = Math.Max(SnapBars, 0.125);
        }
        else if (kind == "ffade")
        {
            type = SongExport.FREE_FADE;
            // A freestyle crossfade lasts at least half a bar.
            len = Math.Max(sectionBars, 0.5);
        }
        if (kind == "section")
            return "Section names go on the timeline's top ruler (click it with Section name picked).";
        if (type < 0)
            return "Scratches and freestyle scratches go on the green or blue lane; taps on any of the three.";
        // A note of the same type at the same bar (within 1e-6) is replaced, so clicking twice
        // does not stack duplicates; other types at that bar stay.
        project.Notes.RemoveAll(delegate(SongNote n) { return n.Type == type && Math.Abs(n.Bar - bar) < 1e-6; });
        // Only plain freestyle notes take the current sample number; FreestyleSoundsBetween reads
        // it back from Text.
        project.Notes.Add(new SongNote { Bar = bar, Type = type, Length = len, Text = type == SongExport.FREESTYLE ? FreeSound : null });
        RefreshViews();
        return null;
    }

    public SongProject Project { get { return project; } }
    public ShowEntry ShowTool { get { return showBox.SelectedItem as ShowEntry; } }

    // what the camera is doing at a bar, for the status line
    public string CameraAt(double bar)
    {
        ShowCue at = project.Show.Where(x => x.Bar <= bar + 1e-6 && ShowCatalog.Group(x.Cue) == 0).OrderBy(x => x.Bar).LastOrDefault();
        if (at == null) return project.AutoShow ? "auto" : "the game's default";
        return ShowCatalog.Find(at.Cue).Name;
    }

    /// <summary>
    /// Any index other than 0, 1 or 2 returns the guitar stem.
    /// </summary>
    public Mp3Stem Stem(int i) { switch (i) { case 2: return red; case 1: return blue; case 0: return green; default: return guitar; } }
    public bool Playing { get { return playing; } }

    /// <summary>
    /// Bars per snap step: 1/4 = 0.25 and 1/32 = 0.03125; off gives 0.
    /// </summary>
    public double SnapBars { get { switch (snapBox.SelectedIndex) { case 0: return 0.25; case 1: return 0.125; case 2: return 0.0625; case 3: return 0.03125; default: return 0; } } }

    /// <summary>
    /// A 4/4 bar is 240/BPM seconds: at 120 BPM with the first beat at 0.5 s, bar 2 is at 0.5 + 2 ×
    /// 2 = 4.5 s, and SecondsToBar maps 4.5 s back to (4.5 − 0.5) × 120 / 240 = 2.
    /// </summary>
    public double BarToSeconds(double bar) { return project.OffsetSeconds + bar * 240.0 / project.Bpm; }
    public double SecondsToBar(double s) { return (s - project.OffsetSeconds) * project.Bpm / 240.0; }

    /// <summary>
    /// Song length from the green deck, then the blue one, else 240 s so the slider and cursor
    /// still have a range.
    /// </summary>
    public double SongSeconds { get { return green != null ? green.Seconds : blue != null ? blue.Seconds : 240; } }

    /// <summary>
    /// Called before save, export and chart import so the project holds what the boxes show.
    /// </summary>
    private void FromFields()
    {
        project.Name = nameBox.Text;
        project.Artist = artistBox.Text;
        project.GreenSong = greenSongBox.Text;
        project.BlueSong = blueSongBox.Text;
        project.Bpm = (double)bpmBox.Value;
        project.OffsetSeconds = (double)offsetBox.Value;
        project.DeckSpeed = (double)speedBox.Value;
    }

    private void ToFields()
    {
        nameBox.Text = project.Name;
        artistBox.Text = project.Artist;
        greenSongBox.Text = project.GreenSong;
        blueSongBox.Text = project.BlueSong;
        // Clamped to each box's range, since a project value outside it would make setting Value
        // throw.
        bpmBox.Value = (decimal)Math.Max(40, Math.Min(300, project.Bpm));
        offsetBox.Value = (decimal)Math.Max(0, Math.Min(60, project.OffsetSeconds));
        speedBox.Value = (decimal)Math.Max(1, Math.Min(5, project.DeckSpeed));
        // Makes sure Show is a list, since Confirm and CameraAt read it without a null check.
        if (project.Show == null) project.Show = new List<ShowCue>();
        // Changed only when different, because setting Checked runs SetOneSong, which stops
        // playback and closes the blue player.
        if (oneSongBox != null && oneSongBox.Checked != project.OneSong) oneSongBox.Checked = project.OneSong;
        autoShowBox.Checked = project.AutoShow;
        djh1Box.Checked = project.Djh1;
        guitarBox.Checked = project.HasGuitar;
        RefreshViews();
    }

    // The song's guitar chart (Clone Hero / Moonscraper .chart format), replacing
    // any guitar part already in the song.
    private void ImportGuitarChart()
    {
        using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Clone Hero / Moonscraper chart (notes.chart)|*.chart", Title = "Pick the guitar chart (its song's audio must start where the decks' MP3s start)" })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // The BPM and offset boxes go into the project first, since SecondsToBar reads
                // them from there.
                FromFields();
                string info;
                var notes = SongExport.ImportChart(dlg.FileName, SecondsToBar, out info);
                // An empty result is reported with the importer's info text and changes nothing.
                if (notes.Count == 0) { MessageBox.Show(this, "Nothing to import: " + info + ".", Text); return; }
                // Asks only when a guitar part already exists; otherwise it imports without
                // asking.
                if (project.Notes.Any(n => SongExport.IsGuitar(n.Type))
                    && MessageBox.Show(this, "Replace the guitar part with the chart's?", Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                project.Notes.RemoveAll(n => SongExport.IsGuitar(n.Type));
                project.Notes.AddRange(notes);
                // A guitar part needs the DJ Hero 1 export, so both flags are set before ToFields
                // ticks their boxes.
                project.HasGuitar = true;
                project.Djh1 = true;
                ToFields();
                Say("Imported the guitar part: " + info + ".");
            }
            catch (Exception ex) { MessageBox.Show(this, "Couldn't read it: " + ex.Message, Text); }
        }
    }

    /// <summary>
    /// True when there is nothing to lose (no notes and no show cues) or the user agrees to
    /// discard.
    /// </summary>
    private bool Confirm()
    {
        return project.Notes.Count + project.Show.Count == 0
            || MessageBox.Show(this, "Start again? Notes not saved are lost.", Text, MessageBoxButtons.OKCancel) == DialogResult.OK;
    }

    // --- the decks' songs -----------------------------------------------------------------

    private void PickMp3(int deck)
    {
        using (OpenFileDialog dlg = new OpenFileDialog { Filter = "MP3 (*.mp3)|*.mp3",
            Title = "Pick the " + (deck == 2 ? "red layer's" : deck == 1 ? "blue (right) deck's" : deck == 0 ? "green (left) deck's" : "guitar's") + " MP3" })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            LoadStem(deck, dlg.FileName);
        }
    }

    // reads a deck's song's header - rate, bitrate, length - and opens it on its deck
    private bool LoadStem(int deck, string path)
    {
        string problem;
        var stem = Mp3Stem.Load(path, out problem);
        if (stem == null) { MessageBox.Show(this, problem, Text); return false; }
        // the stem this one must match: the blue deck (or red layer) for the green,
        // the green deck for the others; the guitar is checked on its own. In one-song mode
        // the blue deck is the green stem being replaced, so only the red layer counts.
        Mp3Stem other = deck == 3 ? null : deck == 0 ? (project.OneSong ? red : blue ?? red) : green;
        // the guitar's MP3 must have the decks' sample rate
        if (deck == 3 && (green ?? blue) != null && (green ?? blue).Rate != stem.Rate)
        {
            MessageBox.Show(this, "The guitar's MP3 needs the decks' sample rate (" + (green ?? blue).Rate + " Hz); this one is " + stem.Rate + " Hz.", Text);
            return false;
        }
        // For example a 192 kbps 44100 Hz green deck refuses a 192 kbps 48000 Hz blue one.
        if (other != null && (other.Rate != stem.Rate || other.Bitrate != stem.Bitrate))
        {
            MessageBox.Show(this, "All decks need the same MP3 settings: this one is " + stem.Bitrate + " kbps " + stem.Rate
                + " Hz, the other " + other.Bitrate + " kbps " + other.Rate
                + " Hz. Export them alike (e.g. 192 kbps, 44.1 kHz, constant bitrate).", Text);
            return false;
        }
        StopPlay();
        // In one-song mode a new green stem also becomes the blue stem.
        if (deck == 0) { green = stem; project.GreenMp3 = path; if (project.OneSong) blue = stem; }
        else if (deck == 1) { blue = stem; project.BlueMp3 = path; }
        else if (deck == 2) { red = stem; project.RedMp3 = path; }
        else { guitar = stem; project.GuitarMp3 = path; }
        string alias = "deck" + deck;
        // Closed before opening so reloading a deck replaces its player instead of failing on an
        // alias already in use.
        Mci.Send("close " + alias);
        Mci.Send("open \"" + path + "\" type mpegvideo alias " + alias);
        Mci.Send("set " + alias + " time format milliseconds");
        ApplyVolume(deck);
        RefreshViews();
        Say(Path.GetFileName(path) + ": " + stem.Bitrate + " kbps, " + stem.Rate + " Hz, " + TimeSpan.FromSeconds(stem.Seconds).ToString(@"m\:ss") + ".");
        return true;
    }

    // --- the layers -----------------------------------------------------------------------

    public void ApplyVolume(int d)
    {
        if (Stem(d) == null) return;
        // The 0 to 100 slider value is multiplied by 10 for the MCI volume scale: 70% sends 700,
        // and a muted deck sends 0.
        Mci.Send("setaudio deck" + d + " volume to " + (layerOn[d] ? layerVolume[d] * 10 : 0));
    }

    public void ApplyVolumes()
    {
        for (int d = 0; d < 4; d++) ApplyVolume(d);
    }

    // refreshes the Layers window, if it's open
    public void LayersChanged() { if (layersForm != null && !layersForm.IsDisposed && layersRefresh != null) layersRefresh(); }

    /// <summary>
    /// Builds the Layers window once and just brings it forward after that; every control event
    /// writes into layerOn or layerVolume and then re-applies volumes.
    /// </summary>
    private void ShowLayers()
    {
        if (layersForm != null && !layersForm.IsDisposed) { layersForm.Activate(); return; }
        layersForm = new Form { Text = "Layers - what you hear", FormBorderStyle = FormBorderStyle.FixedToolWindow,
            StartPosition = FormStartPosition.CenterParent, Width = 470, Height = 230, ShowInTaskbar = false };
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 6, Padding = new Padding(6) };
        var boxes = new CheckBox[4];
        var bars = new TrackBar[4];
        var values = new Label[4];
        // Pushes the arrays into the controls, greys out decks with no stem and sends every deck's
        // volume.
        Action refresh = delegate
        {
            for (int d = 0; d < 4; d++)
            {
                boxes[d].Checked = layerOn[d];
                bars[d].Value = layerVolume[d];
                values[d].Text = layerVolume[d] + "%";
                bool present = Stem(d) != null;
                boxes[d].Enabled = bars[d].Enabled = present;
                boxes[d].Text = LAYER_NAMES[d] + (present ? "" : " (none)");
            }
            ApplyVolumes();
            timeline.Invalidate();
        };
        for (int d = 0; d < 4; d++)
        {
            // Copied so each handler keeps its own deck number.
            int deck = d;
            boxes[d] = new CheckBox { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            boxes[d].Click += delegate { layerOn[deck] = boxes[deck].Checked; refresh(); };
            bars[d] = new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 10, Width = 200, AutoSize = false, Height = 28 };
            // Dragging updates one deck at once without a full refresh.
            bars[d].Scroll += delegate { layerVolume[deck] = bars[deck].Value; values[deck].Text = layerVolume[deck] + "%"; ApplyVolume(deck); timeline.Invalidate(); };
            values[d] = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            var only = new Button { Text = "Solo", Width = 50 };
            // Solo turns every other deck off rather than changing any volume.
            only.Click += delegate { for (int i = 0; i < 4; i++) layerOn[i] = i == deck; refresh(); };
            grid.Controls.Add(boxes[d], 0, d);
            grid.Controls.Add(bars[d], 1, d);
            grid.Controls.Add(values[d], 2, d);
            grid.Controls.Add(only, 3, d);
        }
        var all = new Button { Text = "All on", Width = 80 };
        all.Click += delegate { for (int i = 0; i < 4; i++) layerOn[i] = true; refresh(); };
        grid.Controls.Add(all, 0, 4);
        grid.Controls.Add(new Label { Text = "Only what you hear here - the exported song keeps every layer.", AutoSize = true,
            ForeColor = SystemColors.GrayText, Padding = new Padding(0, 6, 0, 0) }, 1, 4);
        grid.SetColumnSpan(grid.GetControlFromPosition(1, 4), 3);
        layersForm.Controls.Add(grid);
        // Re-reads the arrays whenever the window is focused, so changes made elsewhere show up.
        layersForm.Activated += delegate { refresh(); };
        layersRefresh = refresh;
        refresh();
        layersForm.Show(this);
    }

    /// <summary>
    /// Deck 1 has no player of its own in one-song mode, because blue then shares the green stem
    /// and would otherwise be played twice.
    /// </summary>
    private bool HasPlayer(int d) { return Stem(d) != null && !(d == 1 && project.OneSong); }
    /// <summary>
    /// MCI speed where 1000 is normal: 75% is 750.
    /// </summary>
    private int PlaySpeed { get { return speedPlayBox == null ? 1000 : new[] { 1000, 750, 500, 250 }[Math.Max(0, speedPlayBox.SelectedIndex)]; } }

    private void ApplySpeed()
    {
        for (int d = 0; d < 4; d++) if (HasPlayer(d)) Mci.Send("set deck" + d + " speed " + PlaySpeed);
    }

    public void TogglePlay()
    {
        // A second press pauses.
        if (playing) { StopPlay(); return; }
        if (green == null && blue == null) { Say("Load a deck's MP3 first."); return; }
        // All players start from the same millisecond so the decks stay aligned.
        int from = (int)(Math.Max(0, timeline.CursorSeconds) * 1000);
        ApplySpeed();
        for (int d = 0; d < 4; d++) if (HasPlayer(d)) Mci.Send("play deck" + d + " from " + from);
        playing = true;
        // Both the sound window and the clock start at the cursor, so notes exactly at the start
        // do not fire.
        lastTick = Math.Max(0, timeline.CursorSeconds);
        playFrom = Math.Max(0, timeline.CursorSeconds);
        playClock.Restart();
        playTimer.Start();
    }

    // Where the MP3 really is - changes waver, so the clock re-syncs to this.
    private double MciPosition()
    {
        for (int d = 0; d < 3; d++)
        {
            if (Stem(d) == null) continue;
            int ms;
            if (int.TryParse(Mci.Send("status deck" + d + " position"), out ms)) return ms / 1000.0;
        }
        return -1;
    }

    public void StopPlay()
    {
        if (!playing) return;
        // Taken before pausing so the cursor stays where playback was heard.
        double now = PlaySeconds;
        for (int d = 0; d < 4; d++) if (HasPlayer(d)) Mci.Send("pause deck" + d);
        playing = false;
        playTimer.Stop();
        timeline.CursorSeconds = now;
        RefreshViews();
    }

    // The cursor's MP3 position. While playing it comes from a stopwatch, so the
    // MP3's jitter never shows; at full speed it re-syncs to the MP3 only when they
    // drift apart by more than half a second.
    public double PlaySeconds
    {
        get
        {
            // When stopped, the MCI position wins if any deck reports one, else the cursor.
            if (!playing) { double p = MciPosition(); return p >= 0 ? p : timeline.CursorSeconds; }
            // Clock time scaled by speed: 4 s elapsed at 50% from playFrom 20 gives 22 s.
            double now = playFrom + playClock.Elapsed.TotalSeconds * PlaySpeed / 1000;
            double real = PlaySpeed == 1000 ? MciPosition() : -1;
            // Re-syncs only at full speed; at reduced speed the stopwatch alone is used.
            if (PlaySpeed == 1000 && real >= 0 && Math.Abs(real - now) > 0.5) { playFrom = real; playClock.Restart(); now = real; }
            return now;
        }
    }

    private void OpenProject()
    {
        if (!Confirm()) return;
        using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Song project (*.djhsong)|*.djhsong" })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // The project is replaced before any stem is loaded; a parse failure lands in the
                // catch and leaves the previous project in place.
                project = ser.Deserialize<SongProject>(File.ReadAllText(dlg.FileName));
                // Lists missing from the file are created so later code can count and add to them.
                if (project.Notes == null) project.Notes = new List<SongNote>();
                if (project.Show == null) project.Show = new List<ShowCue>();
                projectPath = dlg.FileName;
                // The old stems are cleared first so each LoadStem checks against the opened
                // project's decks, not the last one's; the decks are stopped before, while their
                // players are still known.
                StopPlay();
                green = blue = red = guitar = null;
                // Each deck is loaded only if its file is still on disk; a missing MP3 leaves that
                // deck empty instead of failing the open.
                if (!string.IsNullOrEmpty(project.GuitarMp3) && File.Exists(project.GuitarMp3)) LoadStem(3, project.GuitarMp3);
                if (!string.IsNullOrEmpty(project.GreenMp3) && File.Exists(project.GreenMp3)) LoadStem(0, project.GreenMp3);
                if (!project.OneSong && !string.IsNullOrEmpty(project.BlueMp3) && File.Exists(project.BlueMp3)) LoadStem(1, project.BlueMp3);
                // Set after the green load so the blue deck follows the one song even when the
                // green MP3 was missing.
                if (project.OneSong) blue = green;
                if (!string.IsNullOrEmpty(project.RedMp3) && File.Exists(project.RedMp3)) LoadStem(2, project.RedMp3);
                // ToFields runs last so the boxes, including the one-song box, reflect the loaded
                // project.
                ToFields();
                Say("Opened " + Path.GetFileName(dlg.FileName) + " (" + project.Notes.Count + " notes, " + project.Show.Count + " show cues).");
            }
            catch (Exception ex) { MessageBox.Show(this, "Couldn't open it: " + ex.Message, Text); }
        }
    }

    private void SaveProject(bool quiet)
    {
        // The boxes go into the project before it is serialized.
        FromFields();
        if (projectPath == null)
        {
            // The suggested file name is SongExport.Slug of the mix name.
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "Song project (*.djhsong)|*.djhsong", FileName = SongExport.Slug(project.Name) + ".djhsong" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                projectPath = dlg.FileName;
            }
        }
        var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        // Overwrites the file at projectPath with the whole project as JSON.
        File.WriteAllText(projectPath, ser.Serialize(project));
        if (!quiet) Say("Saved " + Path.GetFileName(projectPath) + ".");
    }

    /// <summary>
    /// Checks for the needed MP3s and at least one note of a type at or below SongExport.ANY_B,
    /// works out the DJ Hero 2 folder and, when asked for, the DJ Hero 1 folder, asks before
    /// replacing existing ones, then writes both and saves the project if it already has a path.
    /// </summary>
    private void Export()
    {
        FromFields();
        if (green == null || (blue == null && !project.OneSong)) { MessageBox.Show(this, project.OneSong ? "Load the song's MP3 (Green deck MP3...) first." : "Load the green and blue decks' MP3s first.", Text); return; }
        if (!project.Notes.Any(n => n.Type <= SongExport.ANY_B)) { MessageBox.Show(this, "Place some notes first.", Text); return; }
        // Characters not allowed in file names become underscores, so the mix name can be used as
        // the folder name; so do the dots of a name of dots alone, which would name this folder
        // or the one above it.
        string file = string.Join("_", (string.IsNullOrWhiteSpace(project.Name) ? "My mix" : project.Name).Split(Path.GetInvalidFileNameChars())).Trim();
        // A name like ".." becomes "__".
        if (file.Trim('.').Length == 0) file = file.Replace('.', '_');
        string targetX360 = Path.Combine(customSongsDir, file);
        string targetPs3 = null;                                    // DJ Hero 1's song folder, if it's wanted and found
        if (project.Djh1 || project.HasGuitar)
        {
            string djh1 = Djh1SongsDir == null ? null : Djh1SongsDir();
            // Without DJ Hero 1's folder the export stops before touching any folder.
            if (djh1 == null) { MessageBox.Show(this, "DJ Hero (1) wasn't found - untick \"DJ Hero 1 too\" to export for DJ Hero 2 alone.", Text); return; }
            targetPs3 = Path.Combine(djh1, file);
        }
        string[] targets = { targetX360, targetPs3 };
        // every folder already there - replacing a song must take the old one down,
        // not just drop the new one in beside it
        var existing = targets.Where(f => f != null && Directory.Exists(f)).ToList();
        // One question covers both folders.
        if (existing.Count > 0 && MessageBox.Show(this, "\"" + file + "\" is already in custom songs. Replace it?", Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        try
        {
            // Old folders are deleted before writing, so files from the earlier export do not
            // remain alongside the new ones.
            foreach (string f in existing) Directory.Delete(f, true);
            // The DJ Hero 2 export runs before the DJ Hero 1 one; if it throws, the DJ Hero 1
            // folder is not written.
            SongExport.Export(project, green, blue, red, targetX360);
            string songs = "DJ Hero 2 (Quickplay, CUSTOM SONGS setlist)";
            if (targetPs3 != null)
            {
                Directory.CreateDirectory(targetPs3);
                // Only this export gets the guitar stem.
                SongExport.ExportDjh1(project, green, blue, red, guitar, targetPs3);
                songs += " and DJ Hero (Quickplay, at the end of the list"
                    + (project.Notes.Any(n => SongExport.IsGuitar(n.Type)) ? ", with its guitar part" : "") + ")";
            }
            // Saved quietly, so the status line shows the export message rather than the save
            // message.
            if (projectPath != null) SaveProject(true);
            Say("Exported \"" + file + "\" for " + songs + " - start the game to find it.");
        }
        catch (Exception ex) { MessageBox.Show(this, "Export failed: " + ex.Message, Text); }
    }
}
