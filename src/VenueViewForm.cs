/*
 * Shows a song's venue in a 3D view inside a Windows Forms window and plays the editor's show
 * events against it as the cursor moves. Picking a venue, DJ or deck calls LoadVenue, which builds
 * or reuses cached model, camera and actor files on a background thread by running external Python
 * scripts. It then hands the result to Show on the UI thread, where LayoutStage finds the booth,
 * crowd, dancers and screen and the scene, markers and effects are rebuilt. A 16 ms timer calls
 * Fly, which moves the free camera from held keys, and PlayShow, which drives lights, beams,
 * crowd, pyro, shot cameras and actors from the latest events at the cursor. The eye, yaw and
 * pitch fields are the one camera state that all of these write, and PlaceCamera turns them into
 * the WPF camera.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

// A proper editor/preview: free camera (held keys, never pans while you type), and DJ Hero's own shot
// cameras at the moments a shot event fires.
internal class VenueViewForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Each string is both the menu item and the venue id passed as-is to the scripts and used in
    /// the cache file names.
    /// </summary>
    static readonly string[] VENUES = { "Env01", "Env02", "Env03", "Env04", "Env05", "Env07", "Env08", "Env09", "Env10", "Env11" };
    // DJ Hero 1's venues: the folder name, and what a player sees.
    const string DJH1 = "DJ Hero 1: ";
    /// <summary>
    /// LoadVenue takes the first five characters after the DJH1 prefix as the folder id, so every
    /// entry must begin with a five-character id such as "Env02" followed by its display name.
    /// </summary>
    static readonly string[] DJH1_VENUES = {
        "Env02 Scrapyard", "Env03 Day of the Dead", "Env04 Shelter", "Env05 Beach", "Env06 Times Square",
        "Env07 Block Party", "Env08 Mansion", "Env09 Techno", "Env11 Light Show"
    };
    /// <summary>
    /// Light-scene colours: PlayShow indexes this with the scene byte modulo 8, so scene 9 gets the
    /// second colour and scene 0 the first.
    /// </summary>
    static readonly Color[] PALETTE = {
        Color.FromRgb(255, 60, 200), Color.FromRgb(60, 160, 255), Color.FromRgb(255, 170, 40), Color.FromRgb(80, 255, 120),
        Color.FromRgb(180, 90, 255), Color.FromRgb(255, 70, 60), Color.FromRgb(60, 240, 230), Color.FromRgb(255, 240, 120)
    };

    // DJ Hero 2's playable DJs: the id, and the name a player sees.
    static readonly string[,] DJS = {
        { "licdj01", "DJ Qbert" }, { "licdj02", "RZA" }, { "licdj03", "Deadmau5" }, { "licdj04", "David Guetta" }, { "licdj05", "Tiesto" },
        { "candy", "Candy Nova" }, { "cleet", "Cleetus Cuts" }, { "itch", "Itch" }, { "jug", "Jugglernort" }, { "kitty", "Kitty Smash" },
        { "papa", "Reverend Cool Papa G" }, { "trix", "Mixy Trix" }, { "vunda", "Vunda Boy" },
        { "empdj01", "Pixie Dust" }, { "empdj02", "Layla Flame" }, { "empdj03", "DJ Surikizu" }, { "empdj04", "Fro Train" },
        { "empdj05", "Leroy Swish" }, { "empdj06", "Ross Fader" }, { "empdj07", "Bjorn 2 Boogie" }
    };
    // DJ Hero 1's DJs.
    static readonly string[,] DJH1_DJS = {
        { "dj01", "Jugularnaught" }, { "dj02", "DJ Kid" }, { "dj03", "HHH" }, { "dj04", "Kandi Nova" }, { "dj05", "Roxy Riot" },
        { "dj06", "Cookie" }, { "dj07", "Reverend" }, { "dj08", "Vunda Boy" }, { "dj09", "Kawstick" }, { "dj10", "Latino" },
        { "dj_am", "DJ AM" }, { "dj_gmf", "Grandmaster Flash" }, { "dj_jazzyjeff", "DJ Jazzy Jeff" }, { "dj_shadow", "DJ Shadow" }, { "dj_ztrip", "Z-Trip" }
    };

    /// <summary>
    /// Supplies the project, the cursor time, bar conversion and the DJH1 folder lookup; PlayShow
    /// reads it on every tick.
    /// </summary>
    readonly SongEditorForm editor;
    /// <summary>
    /// x360 is the folder the unprefixed venues are built from; a null toolsDir falls back to "."
    /// in every script call.
    /// </summary>
    readonly string x360, pythonExe, toolsDir;
    /// <summary>
    /// Called only when a DJH1 venue's model or actors are not yet cached; when it is null, the
    /// DJH1 venues are not offered at all.
    /// </summary>
    readonly Func<string> djh1X360;
    readonly System.Windows.Forms.ComboBox venueBox = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 190 };
    /// <summary>
    /// Any fly key, mouse drag or DJ button clears showCamBox, so PlayShow stops steering the
    /// camera until it is checked again.
    /// </summary>
    readonly System.Windows.Forms.CheckBox markersBox = new System.Windows.Forms.CheckBox { Text = "Markers", Checked = true, AutoSize = true, Padding = new System.Windows.Forms.Padding(8, 4, 0, 0) },
        showCamBox = new System.Windows.Forms.CheckBox { Text = "Show's camera", AutoSize = true, Padding = new System.Windows.Forms.Padding(8, 4, 0, 0) },
        showFxBox = new System.Windows.Forms.CheckBox { Text = "Lights, pyro, crowd", Checked = true, AutoSize = true, Padding = new System.Windows.Forms.Padding(8, 4, 0, 0) };
    /// <summary>
    /// status reports load progress and fly speed; cues, docked at the bottom, lists why the view
    /// looks as it does at the current bar.
    /// </summary>
    readonly System.Windows.Forms.Label status = new System.Windows.Forms.Label { AutoSize = true, Padding = new System.Windows.Forms.Padding(8, 7, 0, 0) },
        cues = new System.Windows.Forms.Label { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 22, ForeColor = System.Drawing.Color.White, BackColor = System.Drawing.Color.FromArgb(30, 30, 34), Padding = new System.Windows.Forms.Padding(6, 4, 0, 0) };
    readonly System.Windows.Controls.Viewport3D viewport = new System.Windows.Controls.Viewport3D();
    /// <summary>
    /// The near and far planes are in the venue model's units; FieldOfView is overwritten by
    /// LookFrom for every shot.
    /// </summary>
    readonly PerspectiveCamera camera = new PerspectiveCamera { FieldOfView = 60, NearPlaneDistance = 0.05, FarPlaneDistance = 400 };
    readonly ModelVisual3D world = new ModelVisual3D();
    /// <summary>
    /// Focusable so a click can give it keyboard focus; key events reach held only while it has
    /// focus.
    /// </summary>
    readonly System.Windows.Controls.Grid surface = new System.Windows.Controls.Grid { Background = Brushes.Black, Focusable = true };
    /// <summary>
    /// Keys currently down. Fly polls this every tick instead of moving on key repeat, and it is
    /// emptied when focus leaves so no key stays stuck.
    /// </summary>
    readonly HashSet<System.Windows.Input.Key> held = new HashSet<System.Windows.Input.Key>();
    readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
    readonly Stopwatch clock = Stopwatch.StartNew();

    /// <summary>
    /// Yaw π with pitch 0 looks along -Z, since forward is (sin yaw·cos pitch, sin pitch, cos
    /// yaw·cos pitch). speed is in units per second. dragFrom is non-null only while a button is
    /// held on the surface.
    /// </summary>
    VenueScene scene; Point3D eye = new Point3D(0, 2, 8); double yaw = Math.PI, pitch = -0.10, speed = 4.0; Point? dragFrom;
    /// <summary>
    /// Raised by every LoadVenue; a background load shows its result only if its ticket still
    /// equals this, so only the newest selection reaches the screen.
    /// </summary>
    int loading;
    /// <summary>
    /// Item1 is the bar, Item2 the event code with its kind in the top byte, Item3 a length in
    /// bars. showReadAt starts at -10 so the first tick reads the records at once.
    /// </summary>
    List<Tuple<double, uint, double, uint>> show = new List<Tuple<double, uint, double, uint>>(); double showReadAt = -10;

    // what the world reacts to
    AmbientLight ambient; readonly List<Tuple<GeometryModel3D, SolidColorBrush, bool>> beams = new List<Tuple<GeometryModel3D, SolidColorBrush, bool>>();
    /// <summary>
    /// One translation per crowd marker group; PlayShow sets each OffsetY to bounce the crowd.
    /// </summary>
    readonly List<TranslateTransform3D> crowdMoves = new List<TranslateTransform3D>();
    readonly List<Tuple<ScaleTransform3D, SolidColorBrush>> flames = new List<Tuple<ScaleTransform3D, SolidColorBrush>>();
    /// <summary>
    /// Holds the beams, flames and crowd groups; the effects checkbox clears it before Show
    /// rebuilds the view.
    /// </summary>
    Model3DGroup fxGroup;
    /// <summary>
    /// djBoxDjh1 records which DJ list djBox holds; fillingDjs is true while the list is refilled,
    /// so those selection changes start no load.
    /// </summary>
    bool djBoxDjh1; bool fillingDjs;
    readonly System.Windows.Forms.ComboBox djBox = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 130 };
    readonly System.Windows.Forms.ComboBox deckBox = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 70 };
    /// <summary>
    /// Keyed by shot name, which PlayShow matches against ShowCatalog entry names.
    /// </summary>
    Dictionary<string, List<RealCam>> realCams;   // the game's own cameras, per shot
    /// <summary>
    /// Each frame is read as eye x, y, z, target x, y, z and field of view, with positions divided
    /// by 100. Takes with Players 2 are used only when no other take exists.
    /// </summary>
    class RealCam { public int Players; public double Fps; public float[][] Frames; public string File; }

    // where everything is, once a venue is on screen
    VenueActors actors;
    /// <summary>
    /// Rebuilt with the show records, and only while actors are loaded.
    /// </summary>
    List<DjMoves.Event> djPlan = new List<DjMoves.Event>();
    /// <summary>
    /// Set by LayoutStage and meaningful only while hasLayout is true; LookAtDj and PlayShow check
    /// it before using them.
    /// </summary>
    Point3D djAt, crowdAt, ent1, ent2, screenAt; Vector3D toCrowd, right; bool hasLayout;
    /// <summary>
    /// Show rebuilds the venue mesh only when the scene instance changes, so marker and effect
    /// toggles reuse it.
    /// </summary>
    Model3DGroup stage; VenueScene stageOf;

    /// <summary>
    /// Builds the toolbar, hosts the WPF surface, wires input, starts the timer, and selects the
    /// first venue last, so the first load runs through the change handler once everything exists.
    /// </summary>
    public VenueViewForm(SongEditorForm editor, string x360, string pythonExe, string toolsDir)
    {
        this.editor = editor; this.x360 = x360; this.pythonExe = pythonExe; this.toolsDir = toolsDir; djh1X360 = editor.Djh1X360;
        Text = "Venue view - free camera";
        Width = 1150; Height = 720; StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

        var bar = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true };
        bar.Controls.Add(new System.Windows.Forms.Label { Text = "Venue", AutoSize = true, Padding = new System.Windows.Forms.Padding(4, 7, 0, 0) });
        venueBox.Items.AddRange(VENUES);
        // DJH1 venues carry the prefix so LoadVenue can tell them apart from the unprefixed list.
        if (djh1X360 != null) venueBox.Items.AddRange(DJH1_VENUES.Select(v => (object)(DJH1 + v)).ToArray());
        bar.Controls.Add(venueBox);
        bar.Controls.Add(new System.Windows.Forms.Label { Text = "DJ", AutoSize = true, Padding = new System.Windows.Forms.Padding(6, 7, 0, 0) });
        // Starts with the unprefixed venues' DJs, matching djBoxDjh1's initial false.
        for (int i = 0; i < DJS.GetLength(0); i++) djBox.Items.Add(DJS[i, 1]);
        // These selections are made before the change handlers are attached below, so they start
        // no load.
        djBox.SelectedIndex = 0;
        bar.Controls.Add(djBox);
        // Deck01 to Deck13; the deck id is part of the actor cache name and the actor script's
        // arguments.
        for (int i = 1; i <= 13; i++) deckBox.Items.Add("Deck" + i.ToString("00"));
        deckBox.SelectedIndex = 0;
        bar.Controls.Add(deckBox);
        var lookAtDj = new System.Windows.Forms.Button { Text = "Look at the DJ", AutoSize = true };
        // Unchecking the show camera first stops PlayShow from moving the camera back on the next
        // tick.
        lookAtDj.Click += delegate { showCamBox.Checked = false; LookAtDj(true); };
        bar.Controls.Add(lookAtDj);
        var fromDj = new System.Windows.Forms.Button { Text = "From the DJ", AutoSize = true };
        fromDj.Click += delegate { showCamBox.Checked = false; LookAtDj(false); };
        bar.Controls.Add(fromDj);
        bar.Controls.Add(showCamBox);
        // Clears the old effect models, then rebuilds the view without moving the camera.
        showFxBox.CheckedChanged += delegate { if (fxGroup != null) fxGroup.Children.Clear(); if (scene != null) Show(scene, false); };
        bar.Controls.Add(showFxBox);
        markersBox.CheckedChanged += delegate { if (scene != null) Show(scene, false); };
        bar.Controls.Add(markersBox);
        bar.Controls.Add(new System.Windows.Forms.Label { Text = "Click the view: W A S D fly, Q / E down / up, Shift faster, drag to look, wheel speed. Space in the editor plays the song.", AutoSize = true, Padding = new System.Windows.Forms.Padding(10, 7, 0, 0), ForeColor = System.Drawing.Color.Gray });
        bar.Controls.Add(status);

        // Added before cues and bar: Windows Forms docks later-added controls first, so the Fill
        // host takes only the space the top bar and bottom strip leave.
        Controls.Add(new System.Windows.Forms.Integration.ElementHost { Dock = System.Windows.Forms.DockStyle.Fill, Child = surface });
        Controls.Add(cues);
        Controls.Add(bar);

        viewport.Camera = camera;
        viewport.Children.Add(world);
        surface.Children.Add(viewport);
        // Focus lets the surface take keys; capture keeps the drag going when the pointer leaves
        // the surface.
        surface.MouseDown += (s, e) => { surface.Focus(); dragFrom = e.GetPosition(surface); surface.CaptureMouse(); };
        surface.MouseUp += delegate { dragFrom = null; surface.ReleaseMouseCapture(); };
        // 0.005 radians per pixel, so a 100-pixel drag right turns yaw by -0.5. Pitch stays within
        // ±1.5 rad, short of straight up or down, where the look direction would line up with the
        // fixed up vector.
        surface.MouseMove += (s, e) => { if (dragFrom == null) return; var p = e.GetPosition(surface); showCamBox.Checked = false; yaw -= (p.X - dragFrom.Value.X) * 0.005; pitch = Math.Max(-1.5, Math.Min(1.5, pitch - (p.Y - dragFrom.Value.Y) * 0.005)); dragFrom = p; PlaceCamera(); };
        // Each notch multiplies by 1.25 or 0.8, so one notch up and one down return to the same
        // speed, always within 0.5 to 40.
        surface.MouseWheel += (s, e) => { speed = Math.Max(0.5, Math.Min(40, speed * (e.Delta > 0 ? 1.25 : 0.8))); status.Text = "speed " + speed.ToString("0.0") + " m/s"; };
        // Handled so the keys are not also taken by other controls while flying.
        surface.KeyDown += (s, e) => { held.Add(e.Key); e.Handled = true; };
        surface.KeyUp += (s, e) => { held.Remove(e.Key); e.Handled = true; };
        surface.LostKeyboardFocus += delegate { held.Clear(); };

        tick.Interval = 16;
        double last = 0;
        // dt is capped at 0.1 s, so a stalled tick, such as during a load, can't jump the camera
        // far; last lives in the closure across ticks.
        tick.Tick += delegate { double now = clock.Elapsed.TotalSeconds, dt = Math.Min(0.1, now - last); last = now; Fly(dt); PlayShow(now); };
        tick.Start();
        FormClosed += delegate { tick.Stop(); };

        // Any venue change reloads; DJ changes are ignored while the list is being refilled; a
        // deck change reloads because the actor file depends on the deck.
        venueBox.SelectedIndexChanged += delegate { LoadVenue((string)venueBox.SelectedItem); };
        djBox.SelectedIndexChanged += delegate { if (!fillingDjs && venueBox.SelectedItem != null) LoadVenue((string)venueBox.SelectedItem); };
        deckBox.SelectedIndexChanged += delegate { if (venueBox.SelectedItem != null) LoadVenue((string)venueBox.SelectedItem); };
        PlaceCamera();
        venueBox.SelectedIndex = 0;
    }

    // ---- free camera ----------------------------------------------------------------------------

    void Fly(double dt)
    {
        // With no keys held the show camera stays on; only real movement input clears it.
        if (held.Count == 0) return;
        showCamBox.Checked = false;
        // Shift multiplies the step by 4: at speed 4 and a 16 ms tick, a step is 0.064 units, or
        // 0.256 with Shift.
        double step = speed * dt * (held.Contains(System.Windows.Input.Key.LeftShift) || held.Contains(System.Windows.Input.Key.RightShift) ? 4 : 1);
        Vector3D forward = new Vector3D(Math.Sin(yaw) * Math.Cos(pitch), Math.Sin(pitch), Math.Cos(yaw) * Math.Cos(pitch));
        // Horizontal only, so strafing never climbs; at yaw π it is (1, 0, 0), to the right when
        // looking along -Z.
        Vector3D right = new Vector3D(-Math.Cos(yaw), 0, Math.Sin(yaw));
        Vector3D move = new Vector3D();
        if (held.Contains(System.Windows.Input.Key.W) || held.Contains(System.Windows.Input.Key.Up)) move += forward;
        if (held.Contains(System.Windows.Input.Key.S) || held.Contains(System.Windows.Input.Key.Down)) move -= forward;
        if (held.Contains(System.Windows.Input.Key.D) || held.Contains(System.Windows.Input.Key.Right)) move += right;
        if (held.Contains(System.Windows.Input.Key.A) || held.Contains(System.Windows.Input.Key.Left)) move -= right;
        if (held.Contains(System.Windows.Input.Key.E) || held.Contains(System.Windows.Input.Key.Space)) move += new Vector3D(0, 1, 0);
        if (held.Contains(System.Windows.Input.Key.Q) || held.Contains(System.Windows.Input.Key.LeftCtrl)) move -= new Vector3D(0, 1, 0);
        // Opposite keys cancel to zero and nothing moves; normalizing keeps diagonals from being
        // faster than straight moves.
        if (move.Length < 1e-9) return;
        move.Normalize();
        eye += move * step;
        PlaceCamera();
    }

    void PlaceCamera()
    {
        camera.Position = eye;
        // Same forward formula as Fly, so flying always goes where the camera looks.
        camera.LookDirection = new Vector3D(Math.Sin(yaw) * Math.Cos(pitch), Math.Sin(pitch), Math.Cos(yaw) * Math.Cos(pitch));
        camera.UpDirection = new Vector3D(0, 1, 0);
    }

    /// <summary>
    /// Inverts the forward formula: yaw = atan2(x, z) and pitch = asin(y). From the origin towards
    /// (0, 0, -5) gives yaw π and pitch 0, the starting view. Coincident points fall back to
    /// looking along +Z, and the clamp keeps rounding from sending Asin out of range.
    /// </summary>
    void LookFrom(Point3D from, Point3D at, double fov)
    {
        eye = from;
        Vector3D d = at - from;
        if (d.Length < 1e-6) d = new Vector3D(0, 0, 1);
        d.Normalize();
        yaw = Math.Atan2(d.X, d.Z);
        pitch = Math.Asin(Math.Max(-1, Math.Min(1, d.Y)));
        camera.FieldOfView = fov;
        PlaceCamera();
    }

    // ---- where everything is ---------------------------------------------------------------------

    void LayoutStage()
    {
        // Cleared first, so any early return leaves the layout unusable rather than stale.
        hasLayout = false;
        if (scene == null) return;
        // The DJ booth itself. Everything on stage is built around it.
        var booth = scene.Markers.FirstOrDefault(m => m.Group.ToUpperInvariant() == "DJPOSITION")
            ?? scene.Markers.FirstOrDefault(m => VenueScene.Kind(m.Group) == "dj")
            ?? scene.Markers.FirstOrDefault(m => VenueScene.Kind(m.Group) == "desk");
        // With no booth, hasLayout stays false and LookAtDj, shot cameras, actors and beams are
        // all skipped.
        if (booth == null) return;

        djAt = booth.At;
        bool djMarker = VenueScene.Kind(booth.Group) == "dj";
        var audience = scene.Markers.Where(m => VenueScene.Kind(m.Group) == "crowd").ToList();
        // With no crowd markers, the crowd is placed 8 units out along the booth's facing, or
        // against it for a DJ marker, whose toCrowd below is that facing reversed.
        crowdAt = audience.Count > 0 ? new Point3D(audience.Average(m => m.At.X), audience.Average(m => m.At.Y), audience.Average(m => m.At.Z))
                                     : djAt + new Vector3D(Math.Sin(booth.Yaw), 0, Math.Cos(booth.Yaw)) * (djMarker ? -8 : 8);

        // Towards the crowd: a DJ marker's own facing, else straight from the booth to the crowd.
        if (djMarker) toCrowd = new Vector3D(-Math.Sin(booth.Yaw), 0, -Math.Cos(booth.Yaw));
        else toCrowd = new Vector3D(crowdAt.X - djAt.X, 0, crowdAt.Z - djAt.Z);
        // The crowd straight above or below the booth gives a zero vector; +Z keeps the normalize
        // below defined.
        if (toCrowd.Length < 1e-6) toCrowd = new Vector3D(0, 0, 1);
        toCrowd.Normalize();
        // Facing +Z gives (-1, 0, 0): toCrowd × up.
        right = Vector3D.CrossProduct(toCrowd, new Vector3D(0, 1, 0));   // along the stage, right of the DJ

        // Sorted by distance along right, so the first dancer is furthest left and the last
        // furthest right.
        var dancers = scene.Markers.Where(m => VenueScene.Kind(m.Group) == "dancer")
                                   .OrderBy(m => Vector3D.DotProduct(m.At - djAt, right)).ToList();
        // With one dancer, ent1 is that dancer and ent2 falls back to 4 units to the DJ's right.
        ent1 = dancers.Count > 0 ? dancers[0].At : djAt - right * 4;
        ent2 = dancers.Count > 1 ? dancers[dancers.Count - 1].At : djAt + right * 4;

        // A screen marker with CENT in its group wins; otherwise any screen marker or VSCREEN
        // group; otherwise a point 4 units behind the booth and 4 up.
        var screen = scene.Markers.FirstOrDefault(m => VenueScene.Kind(m.Group) == "screen" && m.Group.ToUpperInvariant().Contains("CENT"))
                     ?? scene.Markers.FirstOrDefault(m => VenueScene.Kind(m.Group) == "screen" || m.Group.ToUpperInvariant().Contains("VSCREEN"));
        screenAt = screen != null ? screen.At : djAt - toCrowd * 4 + new Vector3D(0, 4, 0);
        hasLayout = true;
    }

    void LookAtDj(bool atDj)
    {
        if (!hasLayout) return;
        Vector3D up = new Vector3D(0, 1, 0);
        // Looking at: 6 units towards the crowd and 2.2 up, aimed at the DJ's chest height. From:
        // just in front of the DJ at head height, looking 10 units out over the crowd.
        if (atDj) LookFrom(djAt + toCrowd * 6 + up * 2.2, djAt + up * 1.4, 60);
        else LookFrom(djAt + toCrowd * 0.8 + up * 1.7, djAt + toCrowd * 10 + up * 1.2, 60);
    }

    // ---- playback ------------------------------------------------------------------------------

    Tuple<double, uint, double, uint> Last(double bar, Func<uint, bool> which)
    {
        // The latest record at or before bar whose code passes which; on equal bars the later one
        // in the list wins because of the >=. Null when none matches.
        Tuple<double, uint, double, uint> best = null;
        foreach (var r in show)
            if (r.Item1 <= bar + 1e-6 && which(r.Item2) && (best == null || r.Item1 >= best.Item1)) best = r;
        return best;
    }

    /// <summary>
    /// Runs every tick. It rereads the records at most twice a second, finds the latest event of
    /// each kind at the cursor, sets effects, camera and actors from them, and shows the reasons in
    /// the cues strip.
    /// </summary>
    void PlayShow(double now)
    {
        var p = editor.Project;
        double cur = editor.CursorSeconds, bar = editor.SecondsToBar(cur);
        // The song length in bars is at least 1; a failure in the export leaves no records, so
        // every effect falls back to its idle value.
        if (now - showReadAt > 0.5)
        {
            showReadAt = now;
            try { show = SongExport.ShowRecords(p, Math.Max(1, editor.SecondsToBar(editor.SongSeconds))); }
            catch { show = new List<Tuple<double, uint, double, uint>>(); }
            if (actors != null) djPlan = DjMoves.Plan(editor, m => actors.HasDjMove(m));
        }

        // Four beats to a bar; barSeconds is 240 / bpm with bpm at least 30, so 120 bpm gives 2
        // seconds a bar.
        double beat = bar * 4, barSeconds = 240.0 / Math.Max(30, p.Bpm);
        // The last camera cut, and the variant of it the show picked, where there is one.
        Func<uint, bool> isCut = t => t >> 24 == 2 && (t & 0xFFFFFF) != 21 && (t & 0xFFFFFF) != 43 && (t & 0xFFFFFF) != 44 && ((t & 0xFFFFFF) < 48 || (t & 0xFFFFFF) > 54);
        var shot = Last(bar, isCut);
        // First a catalog variant that also has a record on the cut's exact bar, then the entry
        // with variant 0, then any entry for that event.
        var entry = shot != null ? (ShowCatalog.All.FirstOrDefault(e => e.Group == "Camera" && e.Event == shot.Item2 && e.Variant != 0 && show.Any(r => r.Item2 == e.Variant && Math.Abs(r.Item1 - shot.Item1) < 1e-6))
            ?? ShowCatalog.All.FirstOrDefault(e => e.Group == "Camera" && e.Event == shot.Item2 && e.Variant == 0)
            ?? ShowCatalog.All.FirstOrDefault(e => e.Group == "Camera" && e.Event == shot.Item2)) : null;
        // What actually gets shown means nothing on its own - say why it's on, so the view can be judged.
        var why = new List<string> { "bar " + bar.ToString("0.00"), "camera: " + (entry != null ? entry.Name : "none") };

        // Lights, fog, laser, crowd, pyro - all from the same set.
        Func<uint, bool> isLight = t => t >> 24 == 3 && (t & 0xFFFFFF) < 32, isFog = t => (t >> 24) == 3 || (t >> 24) == 4, isLaser = t => (t >> 24) == 4;
        Tuple<double, uint, double, uint> lights = Last(bar, isLight), fog = Last(bar, isFog), laser = Last(bar, isLaser);
        // The scene number is the record's low byte; with no light event it is 0, the palette's
        // first colour.
        int lightScene = lights != null ? (int)lights.Item2 & 0xFF : 0;
        if (lights != null) why.Add("lights: scene " + lightScene);
        // Seconds since the last fog event, or 10 when there is none. fogAmount is 1 at the event,
        // about 0.66 after 0.1 s, and settles at 0.25.
        double elapsed = fog != null ? (bar - fog.Item1) * barSeconds : 10;
        double sinceLaser = laser != null ? (bar - laser.Item1) * barSeconds : 10;
        double fogAmount = 0.25 + 0.75 * Math.Exp(-elapsed * 6);

        Color col = PALETTE[lightScene % PALETTE.Length];
        // Pyro is on from its bar until its length, at least a quarter bar, has passed.
        var pyro = show.FirstOrDefault(r => r.Item2 >> 24 == 9 && bar >= r.Item1 - 1e-6 && bar < r.Item1 + Math.Max(r.Item3, 0.25));
        if (pyro != null) why.Add("pyro " + ((pyro.Item2 & 0xFF) + 1));
        var ecstasy = Last(bar, t => t >> 24 == 12);
        // Crowd euphoria amplitude: low byte 21 or more gives 0.30, exactly 20 gives 0.15, and
        // anything else or no event gives 0.06.
        double euphoria = ecstasy == null ? 0.06 : (ecstasy.Item2 & 0xFF) >= 21 ? 0.30 : (ecstasy.Item2 & 0xFF) == 20 ? 0.15 : 0.06;
        var cheer = Last(bar, t => t >> 24 == 1);
        double sinceCheer = cheer != null ? (bar - cheer.Item1) * barSeconds : 10;
        // The cheer is named for 2 seconds after its bar; otherwise the crowd energy shown is the
        // low byte less 18.
        if (cheer != null && sinceCheer < 2) why.Add("crowd cheers");
        else if (ecstasy != null) why.Add("crowd energy " + ((int)(ecstasy.Item2 & 0xFF) - 18));

        if (showFxBox.Checked && scene != null)
        {
            if (ambient != null)
            {
                // At most 12% of the scene colour is mixed into the 235 grey: with fogAmount 1 and
                // a red of 255, R becomes 235·0.88 + 255·0.12, about 237.
                double bright = 0.12 * fogAmount;
                ambient.Color = Color.FromRgb((byte)(235 * (1 - bright) + col.R * bright), (byte)(235 * (1 - bright) + col.G * bright), (byte)(235 * (1 - bright) + col.B * bright));
            }
            foreach (var b in beams)
            {
                if (b.Item3)   // the audience laser
                {
                    // The audience laser fades from alpha 160 with e^(-3t); other beams take the
                    // scene colour at alpha 70 times fogAmount.
                    double v = Math.Exp(-sinceLaser * 3);
                    b.Item2.Color = Color.FromArgb((byte)(160 * v), 60, 255, 90);
                }
                else b.Item2.Color = Color.FromArgb((byte)(70 * fogAmount), col.R, col.G, col.B);
            }
            // The crowd bouncing, and a little more after a cheer.
            for (int i = 0; i < crowdMoves.Count; i++)
            {
                // Each group is offset by 0.7 radians, and |sin(beat·π)| peaks once a beat, so
                // groups bounce in time but not together.
                double phase = beat * Math.PI + i * 0.7;
                // A cheer adds a half-sine lift of up to 0.35 over its first 1.2 seconds.
                double lift = euphoria * Math.Abs(Math.Sin(phase))
                    + (sinceCheer < 1.2 ? 0.35 * Math.Sin(Math.Min(1, sinceCheer / 1.2) * Math.PI) : 0);
                crowdMoves[i].OffsetY = lift;
            }
            foreach (var f in flames)
            {
                double flare = 0;
                // The flare falls linearly from 1 to 0 over the pyro's length in seconds, at least
                // 0.6 s, with a ±15% flicker at 40 rad/s.
                if (pyro != null) { double t = (bar - pyro.Item1) * barSeconds; flare = Math.Max(0, 1 - t / Math.Max(0.6, pyro.Item3 * barSeconds)) * (0.85 + 0.15 * Math.Sin(now * 40)); }
                // The height never reaches zero, matching the 0.001 scale the flames are built
                // with.
                double v = Math.Max(0.001, flare);
                f.Item1.ScaleY = v;
                f.Item2.Color = Color.FromArgb((byte)(230 * Math.Min(1, flare * 1.5)), 255, (byte)(120 + 80 * flare), 30);
            }
        }

        // The camera. The game's own, where its file has some at this bar, else a stand-in.
        if (showCamBox.Checked && hasLayout && entry != null)
        {
            List<RealCam> real;
            if (realCams != null && realCams.TryGetValue(entry.Name, out real) && real.Count > 0)
            {
                // Two-player takes are dropped when others exist; otherwise all takes stay usable.
                var usable = real.Where(c => c.Players != 2).ToList();
                if (usable.Count == 0) usable = real;
                // The index is floor(cut bar × 8) modulo the count, so the same cut always shows
                // the same take: a cut at bar 12.25 with 3 takes gives 98 mod 3, take 2.
                var take = usable[(int)(Math.Abs(Math.Floor(shot.Item1 * 8)) % usable.Count)];   // a different one each time
                double t = Math.Max(0, (bar - shot.Item1) * barSeconds);
                // Frame is seconds into the shot times fps, held at the last frame: 0.5 s at 30
                // fps is frame 15.
                var f = take.Frames[Math.Min(take.Frames.Length - 1, (int)(t * take.Fps))];
                // Positions are divided by 100 into the model's units; the field of view is held
                // between 5 and 150 degrees.
                LookFrom(new Point3D(f[0] / 100f, f[1] / 100f, f[2] / 100f), new Point3D(f[3] / 100f, f[4] / 100f, f[5] / 100f), Math.Max(5, Math.Min(150, f[6])));
                why[1] += " (the game's: " + take.File + ")";
            }
            else
            {
                // The shot length is at least an eighth of a bar, and s runs from 0 at the cut to
                // 1 at its end, then stays at 1.
                double len = Math.Max(0.125, shot.Item3);
                double s = Math.Max(0, Math.Min(1, (bar - shot.Item1) / len));
                ShotCamera(entry.Name, s, now);
                why[1] += " (stand-in)";
            }
        }

        // The people. They follow the same bar the notes do, so the song and the dancing stay in time.
        if (actors != null)
        {
            // The crowd level is the ecstasy byte less 19, kept between 0 and 2. Euphoria is on
            // while the cursor is inside any euphoria note.
            var m = new VenueActors.Moment { Seconds = cur, Beat = beat, Bpm = p.Bpm,
                CrowdLevel = ecstasy == null ? 0 : Math.Max(0, Math.Min(2, (int)(ecstasy.Item2 & 0xFF) - 19)),
                Euphoria = p.Notes.Any(n => n.Type == SongExport.EUPHORIA && bar >= n.Bar && bar < n.Bar + n.Length) };
            // A move's duration comes from the actor animation named "dj " plus the move, or 0
            // when there is none.
            DjMoves.At(djPlan, editor, cur, mv => { var a = actors.Anims.FirstOrDefault(x => x.Name == "dj " + mv); return a == null ? 0 : a.Duration; },
                out m.DjMove, out m.DjSince, out m.DjPrev, out m.DjPrevSince);
            actors.Update(m);
            if (m.DjMove != null) why.Add("DJ: " + m.DjMove);
        }
        string line = string.Join("     ", why);
        if (cues.Text != line) cues.Text = line;   // assigning the same text again is what made it flicker
    }

    // The game's own cameras for a venue, per shot, from the cached show file. X is mirrored.
    static Dictionary<string, List<RealCam>> ReadCams(string path)
    {
        // The length limit is raised because the default one would reject large frame lists.
        var json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
            .DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
        var sets = new Dictionary<string, List<RealCam>>();
        // Expects a top-level "cameras" object mapping each shot name to a list of takes; anything
        // else gives an empty set.
        var cams = json != null && json.ContainsKey("cameras") ? json["cameras"] as Dictionary<string, object> : null;
        if (cams == null) return sets;
        foreach (KeyValuePair<string, object> s in cams)
        {
            var list = new List<RealCam>();
            // Items that are not JSON objects throw; the exception reaches LoadVenue, which
            // reports its message.
            foreach (Dictionary<string, object> c in (System.Collections.IEnumerable)s.Value)
            {
                var frames = ((System.Collections.IEnumerable)c["frames"]).Cast<object>().Select(f => ((System.Collections.IEnumerable)f).Cast<object>().Select(v => Convert.ToSingle(v)).ToArray()).ToArray();
                // Only the eye and target X are negated; the field of view at index 6 is left as
                // read.
                foreach (var f in frames) { f[0] = -f[0]; f[3] = -f[3]; }
                // Takes without frames are dropped, and shots left with none are omitted below.
                if (frames.Length > 0) list.Add(new RealCam { Players = Convert.ToInt32(c["players"]), Fps = Convert.ToDouble(c["fps"]), Frames = frames, File = (string)c["file"] });
            }
            if (list.Count > 0) sets[s.Key] = list;
        }
        return sets;
    }

    // A stand-in camera for a shot, placed by its name and moved over the shot's length.
    void ShotCamera(string name, double s, double now)
    {
        // By default the camera sits 5 units along toCrowd and 1.8 up from the DJ, aimed 1.4 up
        // with a 55° view; the name's prefix adjusts these, and audience and special shots return
        // early with their own LookFrom.
        Vector3D up = new Vector3D(0, 1, 0);
        Point3D at = djAt + up * 1.4, from;
        double fov = 55, dist = 5, height = 1.8, roll = 0;
        string n = name.ToLowerInvariant();
        Point3D target = djAt; Vector3D dir = toCrowd;

        // A front shot with "audience" pulls back to 9 units; deck shots of needle or record come
        // in to 0.8 units at hand height, and the needle shot aims 0.35 to the DJ's right.
        if (n.StartsWith("dj front")) { dist = 4; height = 1.7; if (n.Contains("audience")) dist = 9; }
        else if (n.StartsWith("dj back")) { dir = -toCrowd; dist = 3; height = 2.1; at = djAt + up * 1.2 + toCrowd * 2; }
        else if (n.StartsWith("decks")) { dist = n.Contains("needle") || n.Contains("record") ? 0.8 : 1.3; height = n.Contains("needle") || n.Contains("record") ? 1.35 : 1.8; at = djAt + toCrowd * 0.5 + up * 1.0; if (n.Contains("needle")) at = at + right * 0.35; }
        else if (n.StartsWith("mid")) { dist = 7; height = 2.5; }
        else if (n.StartsWith("long")) { dist = 14; height = 4; }
        else if (n.StartsWith("entourage")) { target = n.Contains("02") ? ent2 : ent1; at = target + up * 1.3; dist = n.Contains("audience") ? 7 : 3; height = 1.6; }
        else if (n.StartsWith("audience"))
        {
            // Every audience shot starts 2 units in front of the DJ and 2.2 up.
            from = djAt + toCrowd * 2 + up * 2.2;
            Point3D a = n.Contains("ent 01") || n.Contains("ent-ent") ? ent1 : djAt;
            Point3D b = n.Contains("ent 02") || n.Contains("ent-ent") ? ent2 : crowdAt;     // "ent-ent" with no number is ent1 to ent2
            // Pan shots sweep the aim from a to b as s goes 0 to 1; the others watch the crowd
            // with a 0.3 bob at 6 rad/s.
            Point3D look = n.Contains("pan") ? a + (b - a) * s + up * 1.2 : crowdAt + up * (1 + 0.3 * Math.Sin(now * 6));
            LookFrom(from, look, 60);
            return;
        }
        // Environment shots look over the DJ at the back of the stage.
        else if (n.StartsWith("environment")) { dist = 6; height = 3; at = djAt - toCrowd * 3 + up * 4; }
        else if (n.StartsWith("video")) { dist = 6; height = 2.5; at = screenAt; }
        else if (n.StartsWith("special"))
        {
            if (n.Contains("dj eye")) { LookFrom(djAt + up * 1.75 + toCrowd * 0.15, djAt + toCrowd * 10 + up * 1.2, 70); return; }
            bool onRecord = n.Contains("record") || n.Contains("vinyl");
            // Record shots circle 1 unit round the decks at 1.4 high; audience specials circle at
            // 9 units and the rest at 5, with helix and sinewave shots rising and falling 1.5 over
            // the shot.
            double radius = onRecord ? 1.0 : n.Contains("audience") ? 9 : 5;
            double height2 = onRecord ? 1.4 : 2.5 + (n.Contains("helix") || n.Contains("sinewave") ? 1.5 * Math.Sin(s * Math.PI * 2) : 0);
            // At s = 0 the angle is -π/2, putting the camera behind the centre; a plain shot turns
            // a half circle to the front, and 360, helix and loop shots make a full circle. "right
            // around left" turns the other way.
            double angle = (n.Contains("right around left") ? -1 : 1) * (s * Math.PI * (n.Contains("360") || n.Contains("helix") || n.Contains("loop") ? 2 : 1) - Math.PI / 2);
            Point3D center = onRecord ? djAt + toCrowd * 0.5 : djAt;
            from = center + (toCrowd * Math.Sin(angle) + right * Math.Cos(angle)) * radius + up * height2;
            // Fisheye uses 100°, and vertigo narrows from 70° to 30° over the shot.
            LookFrom(from, onRecord ? center + up * 1.0 : djAt + up * 1.3, n.Contains("fisheye") ? 100 : n.Contains("vertigo") ? 70 - 40 * s : 55);
            return;
        }
        // Dolly shots move in from 1.25 to 0.75 of the distance; vert shots rise from 0.8 below to
        // 0.8 above; orbit shots swing ±0.5 rad round the target.
        if (n.Contains("dolly")) dist *= 1.25 - 0.5 * s;
        if (n.Contains("vert")) height += (s - 0.5) * 1.6;
        if (n.Contains("orbit")) roll = (s - 0.5) * 1.0;
        if (n.Contains("zoom in")) fov = 60 - 30 * s;
        if (n.Contains("zoom out")) fov = 30 + 30 * s;

        Vector3D side = Vector3D.CrossProduct(dir, up);
        // Roll turns the offset round the vertical through the target, keeping the distance and
        // height.
        from = target + (dir * Math.Cos(roll) + side * Math.Sin(roll)) * dist + up * height;
        LookFrom(from, at, fov);
    }

    // ---- loading -------------------------------------------------------------------------------

    // One quoted command-line argument; a trailing backslash can't swallow the closing quote.
    static string Arg(string value)
    {
        // Quotes become \" and a trailing run of backslashes is doubled: C:\dir\ becomes
        // "C:\dir\\", so the closing quote is read as a quote and not escaped.
        string v = (value ?? "").Replace("\"", "\\\"");
        int trailing = v.Length - v.TrimEnd('\\').Length;
        return "\"" + v + new string('\\', trailing) + "\"";
    }

    /// <summary>
    /// Clears the view at once, then builds or reads the cached files on a background thread and
    /// hands them to Show on the UI thread. Each step's files are made once and reused from the
    /// temp folder on later loads.
    /// </summary>
    void LoadVenue(string item)
    {
        // The ticket lets a later selection make this load's result be discarded.
        int ticket = ++loading;
        // DJ Hero 1's folder is named by number, and runs its own list of venues.
        bool djh1 = item.StartsWith(DJH1);
        // Five characters after the prefix: "DJ Hero 1: Env03 Day of the Dead" gives "Env03".
        string venue = djh1 ? item.Substring(DJH1.Length, 5) : item;
        string cache = Path.Combine(Path.GetTempPath(), "djh song editor venues");
        string glb = Path.Combine(cache, (djh1 ? "DJ Hero 1 " : "") + venue + " view3.glb");
        // For DJH1 the folder lookup runs only when the model is not yet cached; from is null
        // otherwise.
        string from = djh1 ? (File.Exists(glb) ? null : djh1X360()) : x360;
        status.Text = "Loading " + item + "...";
        // The old venue disappears immediately, and clearing actors stops PlayShow from driving
        // them while the new one loads.
        world.Children.Clear();
        world.Content = null;
        scene = null; realCams = null; actors = null;
        // The DJ list is refilled only when switching between the two venue lists, and it then
        // starts at its first DJ.
        if (djh1 != djBoxDjh1)
        {
            var djs = djh1 ? DJH1_DJS : DJS;
            fillingDjs = true; djBox.Items.Clear();
            for (int i = 0; i < djs.GetLength(0); i++) djBox.Items.Add(djs[i, 1]);
            djBox.SelectedIndex = 0; fillingDjs = false; djBoxDjh1 = djh1;
            // DJH1 actor files are not made per deck, so the deck choice does not apply.
            deckBox.Enabled = !djh1;
        }
        // Math.Max guards a selection of -1 from an empty list.
        string djId = (djh1 ? DJH1_DJS : DJS)[Math.Max(0, djBox.SelectedIndex), 0];
        string deckId = (string)deckBox.SelectedItem ?? "Deck01";
        hasLayout = false;

        // A background thread, so an unfinished load can't keep the process alive after the window
        // closes.
        new System.Threading.Thread(delegate ()
        {
            string error = null;
            VenueScene loaded = null;
            Dictionary<string, List<RealCam>> cams = null;
            VenueActors people = null;
            try
            {
                if (!File.Exists(glb))
                {
                    if (string.IsNullOrEmpty(from) || !Directory.Exists(from)) throw new Exception((djh1 ? "DJ Hero" : "DJ Hero 2") + "'s game files weren't found");
                    Directory.CreateDirectory(cache);
                    // -I and -B run Python isolated and without writing bytecode files; the script
                    // gets the source folder, the venue id, the cache folder and the "view3" tag.
                    var psi = new ProcessStartInfo(pythonExe, "-I -B " + Arg(Path.Combine(toolsDir ?? ".", "venue_model.py")) + " " + Arg(from) + " " + venue + " " + Arg(cache) + " view3")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = toolsDir ?? "." };
                    using (var p = Process.Start(psi))
                    {
                        // The outputs are read to the end before waiting for the process, the error
                        // output alongside so neither pipe fills, and they become the error text when
                        // no model is written.
                        var err = p.StandardError.ReadToEndAsync();
                        // Success is judged by whether the model file exists, not by the exit
                        // code.
                        string output = p.StandardOutput.ReadToEnd() + err.Result;
                        p.WaitForExit();
                        if (!File.Exists(glb)) throw new Exception("the venue couldn't be read: " + output.Trim());
                    }
                }
                loaded = VenueScene.Load(glb);
                // The game's own cameras and its people - dancers, the crowd and the DJ - where the files have
                // any; each read once and cached.
                if (!djh1)
                {
                string shows = Path.Combine(cache, venue + " show.json");
                // The show and actor scripts run only for a folder that exists; their output is
                // discarded, and a failed run just leaves no file.
                if (!File.Exists(shows) && !string.IsNullOrEmpty(x360) && Directory.Exists(x360))
                {
                    var psi = new ProcessStartInfo(pythonExe, "-I -B " + Arg(Path.Combine(toolsDir ?? ".", "venue_show.py")) + " " + Arg(x360) + " " + venue + " " + Arg(shows))
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = toolsDir ?? "." };
                    using (var p = Process.Start(psi)) { var err = p.StandardError.ReadToEndAsync(); p.StandardOutput.ReadToEnd(); err.Wait(); p.WaitForExit(); }
                }
                // A show file that can't be read leaves the venue without its cameras, and says so.
                if (File.Exists(shows)) { try { cams = ReadCams(shows); } catch (Exception e) { error = e.Message; } }

                // The DJ and deck are in the name, so each combination is built once and cached
                // separately.
                string actorsPath = Path.Combine(cache, venue + " " + djId + " " + deckId + " actors2.bin");
                if (!File.Exists(actorsPath) && !string.IsNullOrEmpty(x360) && Directory.Exists(x360))
                {
                    // Progress text goes through BeginInvoke and is shown only while this load is
                    // still the newest.
                    this.BeginInvoke((Action)(() => { if (ticket == loading) status.Text = "Reading " + item + "'s crowd, dancers and DJ (once)..."; }));
                    var psi = new ProcessStartInfo(pythonExe, "-I -B " + Arg(Path.Combine(toolsDir ?? ".", "venue_actors.py")) + " " + Arg(x360) + " " + venue + " " + djId + " " + deckId + " " + Arg(actorsPath))
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = toolsDir ?? "." };
                    using (var p = Process.Start(psi)) { var err = p.StandardError.ReadToEndAsync(); p.StandardOutput.ReadToEnd(); err.Wait(); p.WaitForExit(); }
                }
                // An actor file that can't be read leaves the venue without people, with no
                // message.
                if (File.Exists(actorsPath)) { try { people = VenueActors.Load(actorsPath); } catch { people = null; } }
                }
                else
                {
                    // DJH1 actors are cached per venue and DJ, and the script is told "djh1" in
                    // place of a deck.
                    string actorsPath = Path.Combine(cache, "DJ Hero 1 " + venue + " " + djId + " actors.bin");
                    if (!File.Exists(actorsPath))
                    {
                        // from is null when the model was cached, so the folder lookup happens
                        // here instead.
                        string src = from ?? djh1X360();
                        if (!string.IsNullOrEmpty(src) && Directory.Exists(src))
                        {
                            this.BeginInvoke((Action)(() => { if (ticket == loading) status.Text = "Reading " + item + "'s crowd, dancers and DJ (once)..."; }));
                            var psi = new ProcessStartInfo(pythonExe, "-I -B " + Arg(Path.Combine(toolsDir ?? ".", "venue_actors.py")) + " " + Arg(src) + " " + venue + " djh1 " + djId + " " + Arg(actorsPath))
                            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = toolsDir ?? "." };
                            using (var p = Process.Start(psi)) { var err = p.StandardError.ReadToEndAsync(); p.StandardOutput.ReadToEnd(); err.Wait(); p.WaitForExit(); }
                        }
                    }
                    if (File.Exists(actorsPath)) { try { people = VenueActors.Load(actorsPath); } catch { people = null; } }
                }
            }
            catch (Exception e) { error = e.Message; }

            // A window closed while its venue was loading has nowhere to show it.
            try
            {
            // BeginInvoke throws InvalidOperationException once the window's handle is gone; that
            // exception is caught and the result dropped.
            this.BeginInvoke((Action)(() =>
            {
                // A newer selection or a closed window discards this result.
                if (ticket != loading || IsDisposed) return;
                // The old view was already cleared, so a failed load leaves an empty view and the
                // error in the status.
                if (loaded == null) { status.Text = item + ": " + error; return; }
                realCams = cams;
                actors = people;
                // scene is still null here, so this uncheck does not rebuild; Show below does it
                // once.
                if (actors != null) markersBox.Checked = false;     // the people are the markers, properly
                Show(loaded, true);
                // The count is each part's index array divided by 3.
                status.Text = item + ": " + loaded.Parts.Sum(x => x.Tri.Length / 3) + " triangles" + (error == null ? "" : " (" + error + ")");
            }));
            }
            catch (InvalidOperationException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Rebuilds the whole view for a scene: layout, cached stage mesh, markers, actors and effects.
    /// placeCamera is true only for a freshly loaded venue; toggles keep the current view.
    /// </summary>
    void Show(VenueScene loaded, bool placeCamera)
    {
        scene = loaded;
        LayoutStage();
        // The stage mesh is rebuilt only for a new scene instance.
        if (!ReferenceEquals(stageOf, loaded)) { stage = BuildStage(loaded); stageOf = loaded; }
        var world3d = new Model3DGroup();
        // Even light, so the shading doesn't swallow a colour.
        ambient = new AmbientLight(Color.FromRgb(235, 235, 235));
        world3d.Children.Add(ambient);
        world3d.Children.Add(stage);

        // The effects, rebuilt with the rest of the view.
        beams.Clear(); crowdMoves.Clear(); flames.Clear();
        fxGroup = new Model3DGroup();
        world3d.Children.Add(fxGroup);
        // Actors loaded but none of them a DJ: the DJ and desk markers are shown even with Markers
        // off.
        bool noPeople = actors != null && !actors.Actors.Any(a => a.Kind == "dj");
        if (markersBox.Checked || noPeople)
        {
            var models = new Model3DGroup();
            foreach (var group in loaded.Markers.GroupBy(m => m.Group))
            {
                string kind = VenueScene.Kind(group.Key);
                // With markers off, a venue whose people have no DJ still shows where the DJ and the desk are.
                if (!markersBox.Checked && kind != "dj" && kind != "desk") continue;
                // The crowd's markers get a group of their own, so they can bounce together.
                Model3DGroup thisGroup = kind == "crowd" ? new Model3DGroup() : models;
                foreach (var marker in group)
                {
                    if (kind == "crowd")
                        thisGroup.Children.Add(Box(marker.At, 0.35, 1.6, Color.FromRgb(40, 70, 150), true));
                    else if (kind == "desk")
                        thisGroup.Children.Add(Box(marker.At, 1.4, 0.9, Color.FromRgb(255, 140, 30), true));   // up off the floor, so it's visible
                    else if (kind == "dj" || kind == "dancer")
                        thisGroup.Children.Add(Box(marker.At, 0.55, 1.85, Color.FromRgb(60, 230, 80), true));
                    else if (kind == "light" || kind == "laser")
                        thisGroup.Children.Add(Box(marker.At, 0.15, 0.15, Color.FromRgb(200, 180, 30), false));
                    else if (kind == "screen")
                        thisGroup.Children.Add(Box(marker.At, 0.3, 0.3, Color.FromRgb(160, 160, 170), false));
                }
                // Each crowd group gets its own translation and lives in fxGroup, so PlayShow can
                // bounce it.
                if (kind == "crowd")
                {
                    var xf = new TranslateTransform3D();
                    thisGroup.Transform = xf;
                    crowdMoves.Add(xf);
                    fxGroup.Children.Add(thisGroup);
                }
            }
            // The other markers never change, so they are frozen.
            models.Freeze();
            world3d.Children.Add(models);
        }
        if (actors != null && hasLayout)
        {
            // The people are built at the mirrored DJ position, then mirrored back into the venue's space.
            var people = actors.Build(new Point3D(-djAt.X, djAt.Y, djAt.Z), 220);
            people.Transform = new ScaleTransform3D(-1, 1, 1);
            world3d.Children.Add(people);
        }
        if (showFxBox.Checked && hasLayout)
        {
            var up = new Vector3D(0, 1, 0);
            // Lights and lasers: a beam from each stand.
            foreach (var m in loaded.Markers.Where(x => VenueScene.Kind(x.Group) == "light" || VenueScene.Kind(x.Group) == "laser"))
            {
                bool laser = VenueScene.Kind(m.Group) == "laser";
                string name = m.Group.ToUpperInvariant();
                // Where a beam lands: lasers over the crowd, foot lights up, top and down lights onto the
                // stage floor, the rest at the DJ.
                Point3D to = laser ? crowdAt + up * 3 + (m.At - djAt) * 0.5
                           : name.Contains("FOOT") ? m.At + up * 8 + (djAt - m.At) * 0.2
                           : name.Contains("DOWN") || name.Contains("TOP") ? new Point3D(m.At.X, djAt.Y, m.At.Z) + (djAt - m.At) * 0.3
                           : djAt + up * 1.2;
                // Starts fully transparent; PlayShow sets the colour and alpha each tick.
                var brush = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                var beam = Beam(m.At, to, laser ? 0.03 : 0.16, brush);
                fxGroup.Children.Add(beam);
                beams.Add(Tuple.Create(beam, brush, laser));
            }
            // Pyro: dark stands by the stage; a little flame burns while the game is firing.
            foreach (int side in new[] { -1, 1 })
            {
                // One stand 1.9 units to each side of the DJ and 0.9 towards the crowd.
                var o = djAt + right * (1.9 * side) + toCrowd * 0.9;
                var brush = new SolidColorBrush(Color.FromArgb(0, 255, 160, 30));
                var flame = Beam(o, o + up * 3.2, 0.45, brush);
                // Scaled about the stand's base, so the flame grows upward from it; it starts
                // almost flat.
                var xf = new ScaleTransform3D(1, 0.001, 1, o.X, o.Y, o.Z);
                flame.Transform = xf;
                fxGroup.Children.Add(flame);
                flames.Add(Tuple.Create(xf, brush));
            }
        }
        world.Content = world3d;
        // Only a fresh load aims the camera at the DJ.
        if (placeCamera) LookAtDj(true);
    }

    // The venue's model, built once: each part's triangles grouped by a coarse vertex colour, lit ambient-only
    // with that colour as the tint, and textured where the part has a texture.
    static Model3DGroup BuildStage(VenueScene loaded)
    {
        // The result is frozen and reused by Show for as long as the scene instance stays the
        // same.
        var group = new Model3DGroup();
        // Keyed by the byte array instance, so parts that share one array share one decoded,
        // frozen brush.
        var brushes = new Dictionary<byte[], Brush>();
        foreach (var part in loaded.Parts)
        {
            // part.Pos holds flat x, y, z triples; part.Uv holds flat u, v pairs.
            var pos = new Point3DCollection(part.Pos.Length / 3);
            for (int i = 0; i < part.Pos.Length; i += 3) pos.Add(new Point3D(part.Pos[i], part.Pos[i + 1], part.Pos[i + 2]));
            pos.Freeze();
            PointCollection uv = null;
            if (part.Uv != null)
            {
                uv = new PointCollection(part.Uv.Length / 2);
                for (int i = 0; i < part.Uv.Length; i += 2) uv.Add(new System.Windows.Point(part.Uv[i], part.Uv[i + 1]));
                uv.Freeze();
            }

            Brush brush;
            // Untextured parts, or textures without UVs, use white, so only the tint shows.
            if (part.Png == null || part.Uv == null) brush = Brushes.White;
            else if (!brushes.TryGetValue(part.Png, out brush))
            {
                try
                {
                    var bmp = new BitmapImage(); bmp.BeginInit();
                    bmp.StreamSource = new MemoryStream(part.Png); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.EndInit(); bmp.Freeze();
                    // Tiled with an absolute 0..1 viewport, so UVs outside 0..1 repeat the
                    // texture.
                    brush = new ImageBrush(bmp) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Viewport = new System.Windows.Rect(0, 0, 1, 1) };
                }
                catch { brush = Brushes.White; }
                // A texture that fails to decode is stored as white too, so it is not tried again.
                brush.Freeze(); brushes[part.Png] = brush;
            }

            // Vertex colours count only if some channel is above 8; all-dark colours are treated
            // as absent.
            bool trust = part.Col != null && part.Col.Any(c => c > 8);
            var buckets = new Dictionary<int, List<int>>();      // key: a coarse colour, 3 bits a channel
            for (int i = 0; i + 2 < part.Tri.Length; i += 3)
            {
                int key = 0x777;   // the brightest bucket where the vertex colours can't be trusted
                if (part.Col != null && trust)
                {
                    int r = 0, g = 0, b = 0;
                    for (int v = 0; v < 3; v++) { int o = part.Tri[i + v] * 3; r += part.Col[o]; g += part.Col[o + 1]; b += part.Col[o + 2]; }
                    // Each channel's average over the three vertices is divided by 32 and capped
                    // at 7, then packed as nibbles: averages (200, 100, 40) give 6, 3, 1 and key
                    // 0x631.
                    key = (Math.Min(7, r / 3 / 32) << 8) | (Math.Min(7, g / 3 / 32) << 4) | Math.Min(7, b / 3 / 32);
                }
                List<int> tris; if (!buckets.TryGetValue(key, out tris)) buckets[key] = tris = new List<int>();
                tris.Add(part.Tri[i]); tris.Add(part.Tri[i + 1]); tris.Add(part.Tri[i + 2]);
            }
            foreach (var bucket in buckets)
            {
                // All buckets share the part's positions and UVs; only the triangle indices
                // differ.
                var mesh = new MeshGeometry3D { Positions = pos, TriangleIndices = new Int32Collection(bucket.Value) };
                if (uv != null) mesh.TextureCoordinates = uv;
                mesh.Freeze();
                // The tint per level is (q + 0.5) × 48, capped at 255: level 0 gives 24, 3 gives
                // 168, 5 and above 255.
                Func<int, byte> shade = q => (byte)Math.Min(255, (q + 0.5) * 32 * 1.5);
                Color tint = Color.FromRgb(shade((bucket.Key >> 8) & 7), shade((bucket.Key >> 4) & 7), shade(bucket.Key & 7));
                // A black diffuse colour with the tint as ambient colour means only the near-white
                // ambient light lights it, so the tint scales the texture evenly whatever the
                // geometry's facing.
                var material = new DiffuseMaterial(brush) { AmbientColor = tint, Color = Colors.Black };
                material.Freeze();
                // Back material too, so faces show from either side whatever their winding.
                group.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });
            }
        }
        group.Freeze();
        return group;
    }

    // A beam of light: two crossed ribbons from a stand to what it lights, drawn in an emissive material.
    static GeometryModel3D Beam(Point3D a, Point3D b, double width, SolidColorBrush brush)
    {
        Vector3D d = b - a;
        if (d.Length < 1e-6) d = new Vector3D(0, 1, 0);
        d.Normalize();
        // For a nearly vertical beam the helper axis switches to X, so the cross product stays
        // well away from zero.
        Vector3D across = Vector3D.CrossProduct(d, Math.Abs(d.Y) > 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));
        across.Normalize();
        // Perpendicular to both, giving two crossed ribbons so the beam is seen from any side.
        Vector3D across2 = Vector3D.CrossProduct(d, across);
        var mesh = new MeshGeometry3D();
        foreach (Vector3D side in new[] { across, across2 })
        {
            int o = mesh.Positions.Count;
            // Narrow at the light itself, wide where it lands.
            mesh.Positions.Add(a - side * (width * 0.15));
            mesh.Positions.Add(a + side * (width * 0.15));
            mesh.Positions.Add(b + side * width);
            mesh.Positions.Add(b - side * width);
            foreach (int k in new[] { 0, 1, 2, 0, 2, 3 }) mesh.TriangleIndices.Add(o + k);
        }
        mesh.Freeze();
        var material = new EmissiveMaterial(brush);
        return new GeometryModel3D(mesh, material) { BackMaterial = material };
    }

    static Model3DGroup Box(Point3D at, double w, double h, Color c, bool standing)
    {
        // A standing box has its base at at.Y; otherwise it is centred on it.
        double x0 = at.X - w / 2, y0 = standing ? at.Y : at.Y - h / 2, z0 = at.Z - w / 2;
        var p = new Point3D[8];
        // Bit 0 of the corner index picks the far X, bit 1 the top and bit 2 the far Z.
        for (int i = 0; i < 8; i++) p[i] = new Point3D(x0 + ((i & 1) != 0 ? w : 0), y0 + ((i & 2) != 0 ? h : 0), z0 + ((i & 4) != 0 ? w : 0));
        // Faces are top, bottom, near Z, far Z, low X and high X; the fixed shades stand in for
        // lighting, since the material uses only ambient light.
        int[][] faces = { new[] { 2, 6, 7, 3 }, new[] { 0, 1, 5, 4 }, new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        double[] shade = { 1.0, 0.45, 0.8, 0.8, 0.62, 0.62 };
        var group = new Model3DGroup();
        for (int f = 0; f < 6; f++)
        {
            var mesh = new MeshGeometry3D();
            foreach (int i in faces[f]) mesh.Positions.Add(p[i]);
            foreach (int t in new[] { 0, 1, 2, 0, 2, 3 }) mesh.TriangleIndices.Add(t);
            var material = new DiffuseMaterial(Brushes.White) { AmbientColor = Color.FromRgb((byte)(c.R * shade[f]), (byte)(c.G * shade[f]), (byte)(c.B * shade[f])), Color = Colors.Black };
            group.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });
        }
        // Frozen, since marker boxes never change after they are built.
        group.Freeze();
        return group;
    }
}
