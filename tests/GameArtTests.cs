/*
 * Checks GameArt once Stubs.LoadGameArt points it at a folder: which textures it finds in the
 * DISC0.IMG archive, the colours each decoded format yields, and the profiles and draw attributes
 * built from them. The second test covers folders it refuses, and a volume split into .part0 and
 * .part1 files that is read back as one.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

public class GameArtTests
{
    [Fact]
    public void TheStandInFolderGivesEachTextureInTheColoursItsFormatEncodes()
    {
        Stubs.LoadGameArt(Stubs.GameFolder());
        Assert.True(GameArt.Loaded);
        // 32-bit ARGB, zlib-compressed in the archive
        Bitmap streams = GameArt.Get("dj2streams");
        Assert.Equal(new Size(1024, 128), streams.Size);
        Assert.Equal(Color.FromArgb(255, 170, 80, 0).ToArgb(), streams.GetPixel(700, 64).ToArgb());
        // DXT1, the colour rounded through 5-6-5 bits
        Assert.Equal(Color.FromArgb(255, 115, 117, 123).ToArgb(), GameArt.Get("hud_2d_catchers").GetPixel(500, 300).ToArgb());
        Assert.Equal(Color.FromArgb(255, 255, 198, 57).ToArgb(), GameArt.Get("dj2specialxfades").GetPixel(3, 3).ToArgb());
        // DXT5 (formats 7 and 9), with its alpha
        Assert.Equal(Color.FromArgb(230, 255, 255, 255).ToArgb(), GameArt.Get("hud_djh2_gems").GetPixel(200, 10).ToArgb());
        Assert.Equal(Color.FromArgb(160, 115, 198, 255).ToArgb(), GameArt.Get("djh2_euphoria_filaments").GetPixel(0, 255).ToArgb());
        Assert.Equal(Color.FromArgb(180, 156, 157, 156).ToArgb(), GameArt.Get("hud_fss_bases").GetPixel(64, 64).ToArgb());
        // An unknown name gives null rather than an empty bitmap.
        Assert.Null(GameArt.Get("not_a_texture"));

        // Pixels is row-major, so pixel (17, 401) sits at 401 × width + 17.
        int[] px = GameArt.Pixels("hud_2d_catchers");
        Bitmap catchers = GameArt.Get("hud_2d_catchers");
        Assert.Equal(catchers.Width * catchers.Height, px.Length);
        Assert.Equal(catchers.GetPixel(17, 401).ToArgb(), px[401 * catchers.Width + 17]);

        // Profile values are channel bytes scaled to 0–1, such as 170/255.
        float[,] lane = GameArt.LaneProfile();
        Assert.Equal(48, lane.GetLength(0));
        Assert.Equal(170 / 255f, lane[47, 0], 4);
        Assert.Equal(80 / 255f, lane[0, 1], 4);
        float[,] edge = GameArt.EdgeProfile("dj2plinths");
        Assert.Equal(67, edge.GetLength(0));
        Assert.Equal(180 / 255f, edge[66, 0], 4);
        Assert.Null(GameArt.EdgeProfile("djh2_bar_markers"));     // too small for row 200
        byte[,] grooves = GameArt.GrooveLuminance();
        Assert.Equal(198, grooves.GetLength(1));
        // Luminance uses integer percentages 30/59/11. For red 90, green 90 and blue 100 that is
        // 27 + 53 + 11 = 91.
        Assert.Equal(90 * 30 / 100 + 90 * 59 / 100 + 100 * 11 / 100, grooves[10, 100]);

        // Grey lays the texture down as its luminance, Tint scales each channel
        using (var bmp = new Bitmap(2, 1, PixelFormat.Format32bppArgb))
        using (var g = Graphics.FromImage(bmp))
        {
            // Grey and Tint are passed as the ImageAttributes of DrawImage, and the checks use
            // ranges to allow for rounding.
            g.DrawImage(streams, new Rectangle(0, 0, 1, 1), 0, 0, 1, 1, GraphicsUnit.Pixel, GameArt.Grey(1, 1));
            // A tint of 0 red and 128 blue leaves those channels near 0 on this texel, while green
            // comes through.
            g.DrawImage(streams, new Rectangle(1, 0, 1, 1), 0, 0, 1, 1, GraphicsUnit.Pixel, GameArt.Tint(Color.FromArgb(0, 255, 128), 1, 1));
            Assert.InRange(bmp.GetPixel(0, 0).G, 96, 100);
            Assert.InRange(bmp.GetPixel(1, 0).R, 0, 1);
            Assert.InRange(bmp.GetPixel(1, 0).B, 0, 1);
            Assert.InRange(bmp.GetPixel(1, 0).G, 78, 81);
        }
    }

    [Fact]
    public void AFolderWithoutAnFsgVolumeLoadsNothingAndASplitVolumeIsReadAcrossItsParts()
    {
        Stubs.LoadGameArt(Help.Folder());
        Assert.False(GameArt.Loaded);

        string notFsg = Help.Folder();
        // A DISC0.IMG made only of zeros is not taken as a volume, so nothing loads.
        File.WriteAllBytes(Path.Combine(notFsg, "DISC0.IMG"), new byte[300000]);
        Stubs.LoadGameArt(notFsg);
        Assert.False(GameArt.Loaded);

        string split = Stubs.GameFolder();
        byte[] whole = File.ReadAllBytes(Path.Combine(split, "DISC0.IMG"));
        // The cut falls inside the archive's data, so the reader has to join the two parts to read
        // it.
        int cut = 262144 + 5000;     // inside the archive's data
        File.WriteAllBytes(Path.Combine(split, "DISC0.IMG.part0"), whole.Take(cut).ToArray());
        File.WriteAllBytes(Path.Combine(split, "DISC0.IMG.part1"), whole.Skip(cut).ToArray());
        File.Delete(Path.Combine(split, "DISC0.IMG"));
        Stubs.LoadGameArt(split);
        // All 14 names must decode from the joined parts.
        Assert.Equal(14, new[] { "hud_djh2_gems", "hud_2d_catchers", "djh2_record_grooves",
            "dj2streams", "dj2_heldnote_plinths", "hud_fss_scratch_bases", "djh2_bar_markers", "hud_fss_bases",
            "djh2_euphoria_filaments", "hud_2d_euphoriaglow", "dj2plinths", "dj2specialxfades", "hud_perfects",
            "hud_2d_catchers_shockwave" }.Count(n => GameArt.Get(n) != null));
    }
}
