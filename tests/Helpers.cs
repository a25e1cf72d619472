using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Windows Forms wants one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// What the tests share: MP3s made on the spot, a folder of their own, the editor's own private
// parts reached as the window reaches them, and an answer for each message box it shows.
static class Help
{
    public static string Folder()
    {
        string d = Path.Combine(Path.GetTempPath(), "song editor tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // A run of constant-bitrate MPEG-1 Layer III frames (stereo, no CRC). bitrate and rate are
    // the header's indexes: 9 is 128 kbps, rate 0 is 44100 Hz, 1 is 48000 Hz.
    public static string Mp3(string folder, string name, int frames, int bitrate = 9, int rate = 0,
        byte second = 0xFB, bool id3 = false, bool xing = false, Func<int, int> bitrateOf = null)
    {
        var o = new List<byte>();
        if (id3) { o.AddRange(new byte[] { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, 1, 0 }); o.AddRange(new byte[128]); }
        int[] kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        int[] hz = { 44100, 48000, 32000 };
        for (int f = 0; f < frames + (xing ? 1 : 0); f++)
        {
            int br = bitrateOf != null ? bitrateOf(f) : bitrate;
            var frame = new byte[144 * kbps[br] * 1000 / hz[rate]];
            frame[0] = 0xFF; frame[1] = second; frame[2] = (byte)(br << 4 | rate << 2); frame[3] = 0;
            if (xing && f == 0) { frame[36] = (byte)'X'; frame[37] = (byte)'i'; frame[38] = (byte)'n'; frame[39] = (byte)'g'; }
            else frame[4 + 5] = (byte)(f % 256);     // some global gain, for the levels
            o.AddRange(frame);
        }
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, o.ToArray());
        return path;
    }

    public static T Get<T>(object o, string field)
    {
        return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static object Call(object o, string method, params object[] args)
    {
        var m = o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
            .First(x => x.Name == method && x.GetParameters().Length == args.Length);
        try { return m.Invoke(o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    // The editor as the program makes it, with both decks loaded.
    public static SongEditorForm Editor(string songs, int frames = 400, string[] rest = null)
    {
        var editor = Program.Open(new[] { songs }.Concat(rest ?? new string[0]).ToArray());
        editor.Show();
        string d = Folder();
        Assert.True((bool)Call(editor, "LoadStem", 0, Mp3(d, "green.mp3", frames)));
        Assert.True((bool)Call(editor, "LoadStem", 1, Mp3(d, "blue.mp3", frames)));
        return editor;
    }

    public static Button Button(Control c, string text)
    {
        return All(c).OfType<Button>().FirstOrDefault(b => b.Text == text);
    }

    // Runs the code, answering each message box it shows with the answer and each file dialog
    // with the file, and returns what the boxes said.
    public static List<string> Answering(DialogResult answer, Action action, string file = null, Action<Form> fill = null)
    {
        var said = new List<string>();
        var timer = new Timer { Interval = 10 };
        timer.Tick += delegate
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (f.GetType().Name == "MessageBoxForm")
                {
                    said.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                    f.DialogResult = answer;
                }
                else if (f.Visible && f.GetType().Name == "DialogForm" && file != null)
                {
                    All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    All(f).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
                }
                else if (f.Visible && f.Modal && f.GetType() == typeof(Form) && fill != null && f.Tag == null)
                {
                    f.Tag = "answered";
                    fill(f);
                }
        };
        timer.Start();
        try { action(); }
        finally { timer.Stop(); timer.Dispose(); }
        return said;
    }

    public static IEnumerable<Control> All(Control c)
    {
        foreach (Control k in c.Controls) { yield return k; foreach (Control i in All(k)) yield return i; }
    }

    // a line of text for the editor's AskText
    public static Action<Form> Type(string text)
    {
        return f => { All(f).OfType<TextBox>().First().Text = text; All(f).OfType<Button>().First(b => b.Text == "OK").PerformClick(); };
    }

    // Control.ModifierKeys reads Mono's keyboard state; the key is held down there while the code runs.
    public static void Holding(Keys key, Action action)
    {
        var x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
        object keyboard = x11.GetField("Keyboard", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var table = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(keyboard);
        int vk = key == Keys.Shift ? 0x10 : 0x11;
        table[vk] = 0x80;
        try { action(); }
        finally { table[vk] = 0; }
    }

    public static void Mouse(Control c, string what, MouseButtons button, int x, int y, int delta = 0)
    {
        Call(c, "On" + what, new MouseEventArgs(button, 1, x, y, delta));
    }
}

static class Stubs
{
    public static string Dir
    {
        get
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return Path.Combine(d, "stubs");
        }
    }

    // A stand-in game folder, made by stubs/make_game_folder.py.
    public static string GameFolder()
    {
        string d = Help.Folder();
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
            "\"" + Path.Combine(Dir, "make_game_folder.py") + "\" \"" + d + "\"") { UseShellExecute = false });
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return d;
    }

    // GameArt keeps its first load for the whole process; each test that loads starts it afresh.
    public static void LoadGameArt(string folder)
    {
        foreach (var f in typeof(GameArt).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            if (f.FieldType.IsArray || f.Name == "s_images") f.SetValue(null, null);
            else ((System.Collections.IDictionary)f.GetValue(null)).Clear();
        GameArt.Load(folder);
    }
}
