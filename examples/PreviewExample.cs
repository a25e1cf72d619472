using System;
using System.IO;
using System.Windows.Forms;

// The caller's part of the two library parts: a small preview file (a box), the DJ maker's
// options from the command line (--name, --bio, --physics, --floppy, --moves, --look, --no-face),
// PreviewForm on the file, and on "Make it" the argument line that DjOptions builds.
static class PreviewExample
{
    [STAThread]
    static void Main(string[] args)
    {
        var options = new DjOptions { Name = "Example DJ" };
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--name": options.Name = value; i++; break;
                case "--bio": options.Bio = value; i++; break;
                case "--physics": options.Physics = value; i++; break;
                case "--floppy": options.Floppy = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture); i++; break;
                case "--moves": options.Moves = value; i++; break;
                case "--look": options.Looks = value; i++; break;
                case "--no-face": options.Face = false; break;
            }
        }
        string file = Path.Combine(Path.GetTempPath(), "preview example.djpv");
        WriteBox(file);
        using (var preview = new PreviewForm("Preview - " + options.Name, "A box, its top corners in the markers' colours.", file))
        {
            if (preview.ShowDialog() == DialogResult.OK)
                Console.WriteLine(options.Arguments(s => "\"" + s.Replace("\"", "\\\"") + "\""));
            else Console.WriteLine("Nothing is made.");
        }
    }

    // "DJPV", the counts, positions, triangles, a part per vertex, two blocks the preview steps
    // over, and a colour per vertex.
    static void WriteBox(string file)
    {
        using (var w = new BinaryWriter(File.Create(file)))
        {
            w.Write("DJPV".ToCharArray());
            w.Write(8); w.Write(12);
            for (int i = 0; i < 8; i++) { w.Write((float)(i & 1)); w.Write((float)((i >> 1) & 1)); w.Write((float)((i >> 2) & 1)); }
            foreach (int k in new[] { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 })
                w.Write(k);
            // the top corners (y = 1) go in parts 1 to 3, the rest show their own colours
            w.Write(new byte[] { 0, 0, 2, 3, 0, 0, 1, 4 });
            w.Write(new byte[8]);
            w.Write(new byte[32]);
            for (int i = 0; i < 8; i++) { w.Write((byte)(i * 30 + 40)); w.Write((byte)(200 - i * 20)); w.Write((byte)90); }
        }
    }
}
