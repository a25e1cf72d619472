/*
 * Checks two parts that need no editor window. DjOptions.Arguments builds an argument line,
 * passing each value through the quoting function it is given; Q brackets values so the expected
 * strings show what is quoted and what, like floppy and the flags, is written bare. For
 * PreviewForm, Preview writes a small binary model and Drawn paints it into a bitmap and returns
 * its distinct colours.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class DjOptionsTests
{
    static string Q(string s) { return "[" + s + "]"; }

    [Fact]
    public void AFullSetOfOptionsGivesTheArgumentLineInItsOrder()
    {
        var o = new DjOptions { Name = "Kit", Bio = "Plays", Physics = "soft", Looks = "neon", Moves = "my moves.json", Colliders = "c.json",
            Shaders = "toon", FaceStrength = "0.5", Sides = "2", PaintedFile = "p.png", KeepProportions = true, Outfit2 = "o2", Floppy = 0.25 };
        o.Textures.Add("t.png"); o.MaterialTextures.Add("m.png"); o.Skin2.Add("s.png"); o.Outfit2Skin2.Add("os.png");
        // The line follows the code's own order, not the order the properties were set; floppy and
        // keep-proportions go out without Q.
        Assert.Equal(" --name [Kit] --bio [Plays] --texture [t.png] --material-texture [m.png] --physics [soft] --floppy 0.25"
            + " --colliders [c.json] --painted [p.png] --look [neon] --shader [toon] --sides [2] --moves [my moves.json] --keep-proportions"
            + " --skin2 [s.png] --outfit2 [o2] --outfit2-skin2 [os.png] --face-strength [0.5]", o.Arguments(Q));
    }

    [Fact]
    public void TheOptionsRules()
    {
        // name and bio always, a bio's line breaks become spaces
        Assert.Equal(" --name [] --bio []", new DjOptions().Arguments(Q));
        // Only the \r\n pair becomes a space here: "a\r\nb\nc" comes out as "a b\nc", with the
        // lone \n kept.
        Assert.Equal(" --name [] --bio [a b\nc]", new DjOptions { Bio = "a\r\nb\nc" }.Arguments(Q));
        // colliders and the painted file only with physics; outfit2's skins only with outfit2
        var o = new DjOptions { Colliders = "c", PaintedFile = "p", Face = false };
        o.Outfit2Skin2.Add("s");
        // Colliders, painted and outfit2's skin are all dropped, and Face false adds a bare
        // --no-face.
        Assert.Equal(" --name [] --bio [] --no-face", o.Arguments(Q));
        // floppy with two decimals whatever the culture; no face strength without a face
        var culture = Thread.CurrentThread.CurrentCulture;
        // German formatting would write 1.5 as "1,50", so getting "1.50" shows the culture is
        // ignored; the finally puts the thread's culture back for the tests that follow.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // FaceStrength "2" is left out because Face is false.
            Assert.Equal(" --name [] --bio [] --physics [x] --floppy 1.50 --no-face",
                new DjOptions { Physics = "x", Floppy = 1.5, Face = false, FaceStrength = "2" }.Arguments(Q));
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }
}

public class PreviewFormTests
{
    // A preview file: a triangle with a part byte per vertex, and a colour block if asked.
    static string Preview(byte[] parts, bool colours, string tag = "DJPV")
    {
        string path = Path.Combine(Help.Folder(), "model.djpv");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(tag.ToCharArray());
            // The counts 3 and 1 match the three vertices of nine floats and the single triangle
            // of three indices written next.
            w.Write(3); w.Write(1);
            foreach (float f in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }) w.Write(f);
            w.Write(0); w.Write(1); w.Write(2);
            w.Write(parts); w.Write(new byte[3]); w.Write(new byte[12]);
            // Nine colour bytes, 250,0,0 per vertex: a red model.
            if (colours) w.Write(new byte[] { 250, 0, 0, 250, 0, 0, 250, 0, 0 });
        }
        return path;
    }

    // what the form's view paints, as the colours in it
    static Color[] Drawn(string file)
    {
        using (var form = new PreviewForm("Preview", "", file))
        using (var bmp = new Bitmap(300, 300))
        using (var g = Graphics.FromImage(bmp))
        {
            Help.Call(form, "Draw", g, bmp.Size);
            // All 90000 pixels are read, with i giving x = i % 300 and y = i / 300.
            return Enumerable.Range(0, 300 * 300).Select(i => bmp.GetPixel(i % 300, i / 300)).Distinct().ToArray();
        }
    }

    [Fact]
    public void APreviewFileIsDrawnInTheModelsColours()
    {
        Assert.Contains(Drawn(Preview(new byte[3], true)), c => c.R > 100 && c.G == 0 && c.B == 0);
        // a part of 2 and up takes a marker colour
        Assert.Contains(Drawn(Preview(new byte[] { 4, 0, 0 }, true)), c => c.R > 200 && c.G > 100 && c.B < 30);
    }

    [Fact]
    public void AFileThatIsNoPreviewShowsNoneAndOneWithoutColoursIsGrey()
    {
        Color back = Color.FromArgb(40, 40, 46);
        // A wrong tag and a file that does not exist must both show only the background and the
        // grey text.
        foreach (string file in new[] { Preview(new byte[3], true, "DJPX"), Path.Combine(Help.Folder(), "missing.djpv") })
        {
            Color[] drawn = Drawn(file);
            Assert.Contains(drawn, c => c.ToArgb() == back.ToArgb());
            Assert.DoesNotContain(drawn, c => c.R > c.B + 20);       // no model, only the grey "(no preview)"
            Assert.Contains(drawn, c => c.ToArgb() != back.ToArgb());
        }
        Color[] grey = Drawn(Preview(new byte[3], false));
        Assert.Contains(grey, c => c.R > 80 && c.R == c.G && c.G == c.B);
        Assert.DoesNotContain(grey, c => c.R > c.B + 20);
    }
}
