/*
 * Reads HUD textures out of the game's disc image and hands them to drawing code as decoded
 * bitmaps. Load finds the archive by a hash of its path in the volume header and reads its bytes
 * across one or more image part files. It then unpacks each entry with ReadFar, keeps only the
 * listed texture names, and decodes each with Decode into the shared s_images cache. Get and the
 * profile methods read that cache afterwards, so Load must run first; the profile and pixel
 * methods also keep their own caches of values sampled from the bitmaps. Grey and Tint build
 * colour transforms for drawing them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

// HUD artwork taken from the shipped game data: the DISC0.IMG image holds an FSG
// file-system volume, HUD_Common.far (an FSAR archive) holds the interface textures,
// each one FSM, 32-bit ARGB or DXT1/DXT5.
internal static class GameArt
{
    /// <summary>
    /// Null until Load first runs; keys are lower-case file names without extension.
    /// </summary>
    private static Dictionary<string, Bitmap> s_images;
    public static Bitmap Get(string name)
    {
        Bitmap bmp;
        // Returns the cached bitmap itself, or null before Load or for an unknown name; no case
        // folding is done here, so names must be lower-case.
        return (s_images != null && s_images.TryGetValue(name, out bmp)) ? bmp : null;
    }
    /// <summary>
    /// True only once at least one texture has decoded; an empty dictionary after a failed load
    /// counts as not loaded.
    /// </summary>
    public static bool Loaded { get { return s_images != null && s_images.Count > 0; } }

    // the artwork the HUD actually draws, by texture name
    public static void Load(string x360)
    {
        // Runs once: the dictionary is created before anything is read, so a later call returns at
        // once even if the first found nothing or threw.
        if (s_images != null || string.IsNullOrEmpty(x360)) return;
        s_images = new Dictionary<string, Bitmap>();
        try
        {
            byte[] far = ReadArchive(x360, @"FAR\HUD_Common.far");
            if (far == null) return;
            foreach (KeyValuePair<string, byte[]> t in ReadFar(far))
            {
                string name = Path.GetFileNameWithoutExtension(t.Key).ToLowerInvariant();
                // Only these names are decoded; every other entry in the archive is skipped before
                // decoding.
                if (Array.IndexOf(new string[] { "hud_djh2_gems", "hud_2d_catchers", "djh2_record_grooves",
                        "dj2streams", "dj2_heldnote_plinths", "hud_fss_scratch_bases", "djh2_bar_markers",
                        "hud_fss_bases", "djh2_euphoria_filaments", "hud_2d_euphoriaglow", "dj2plinths",
                        "dj2specialxfades", "hud_perfects", "hud_2d_catchers_shockwave" }, name) < 0) continue;
                Bitmap bmp = Decode(t.Value);
                // A texture of an unsupported format or size is left out rather than stored as
                // null; a repeated name keeps the last decoded one.
                if (bmp != null) s_images[name] = bmp;
            }
        }
        catch (Exception) { }
    }

    // texture path -> archive key (upper-cased, \ as /)
    private static uint Hash(string path)
    {
        // Multiply-xor over the path characters; a leading slash is dropped, lower case folds to
        // upper and backslash to slash, so "far\x" and "/FAR/X" give the same key.
        uint h = 2166136261u;
        string p = path.TrimStart('\\', '/');
        for (int i = 0; i < p.Length; i++)
        {
            uint c = p[i];
            if (c >= 'a' && c <= 'z') c -= 32;
            else if (c == '\\') c = '/';
            h = (h * 1677619u) ^ c;
        }
        return h;
    }
    /// <summary>
    /// Reads four bytes at o as a big-endian unsigned value.
    /// </summary>
    private static uint Be32(byte[] d, int o) { return ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3]; }

    // pull one named file out of the FSG volume inside DISC0.IMG
    private static byte[] ReadArchive(string x360, string path)
    {
        List<string> parts = new List<string>();
        // Parts are chained in this fixed order; a missing name is just skipped, so either a
        // single whole image or a set of parts works.
        foreach (string name in new string[] { "DISC0.IMG", "DISC0.IMG.part0", "DISC0.IMG.part1", "DISC0.IMG.part2" })
        {
            string full = Path.Combine(x360, name);
            if (File.Exists(full)) parts.Add(full);
        }
        if (parts.Count == 0) return null;
        // Only the first 256 KiB of the first part is read; the root table and the records it
        // points to must lie inside it.
        byte[] head = new byte[256 * 1024];
        using (FileStream fs = File.OpenRead(parts[0])) fs.Read(head, 0, head.Length);
        if (Encoding.ASCII.GetString(head, 0, 15) != "FSG-FILE-SYSTEM") return null;
        // Offset 44 holds the entry count; each entry is 8 bytes from offset 56, a path hash and
        // then a pointer whose low 24 bits give the record position.
        uint root = Be32(head, 44), key = Hash(path);
        for (int i = 0; i < root; i++)
        {
            if (64 + i * 8 > head.Length) break;
            if (Be32(head, 56 + i * 8) != key) continue;
            int tablePos = (int)Be32(head, 60 + i * 8) & 0xFFFFFF;
            // The record holds the start in 1 KiB units past the 256 KiB header, then the size;
            // e.g. 5 gives byte 262144 + 5120 = 267264.
            long offset = 262144L + Be32(head, tablePos) * 1024L;
            int size = (int)Be32(head, tablePos + 4);
            // the volume is a chain of part files behind one virtual address space
            byte[] data = new byte[size];
            int got = 0;
            foreach (string part in parts)
            {
                long width = new FileInfo(part).Length;
                // Whole parts before the start are skipped by subtracting their length, so the
                // offset becomes local to the part that holds it.
                if (offset >= width) { offset -= width; continue; }
                using (FileStream fs = File.OpenRead(part))
                {
                    fs.Seek(offset, SeekOrigin.Begin);
                    while (got < size)
                    {
                        int read = fs.Read(data, got, size - got);
                        if (read <= 0) break;
                        got += read;
                    }
                }
                // A file spanning parts continues at the start of the next one.
                offset = 0;
                if (got >= size) break;
            }
            // If the parts run out early, the rest of the buffer stays zero.
            return data;
        }
        // Null when no entry hash matches.
        return null;
    }

    // one archive into its named, decompressed files
    private static List<KeyValuePair<string, byte[]>> ReadFar(byte[] d)
    {
        List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
        // A buffer without the FSAR tag gives an empty list.
        if (Encoding.ASCII.GetString(d, 0, 4) != "FSAR") return files;
        // Offset 8 is the base that entry offsets are relative to; offset 12 is the entry count.
        int dataBase = (int)Be32(d, 8), n = (int)Be32(d, 12);
        for (int i = 0; i < n; i++)
        {
            // Entries are 288 bytes from offset 32: a NUL-terminated name of up to 256 bytes, then
            // length at +268, offset at +276 and codec at +280.
            int e = 32 + i * 288;
            int nul = Array.IndexOf(d, (byte)0, e);
            string name = Encoding.ASCII.GetString(d, e, Math.Min(256, nul - e));
            uint ln = Be32(d, e + 268), off = Be32(d, e + 276);
            uint codec = Be32(d, e + 280);
            byte[] bytes = new byte[ln];
            Array.Copy(d, dataBase + off, bytes, 0, ln);
            if (codec == 2)
            {
                // Codec 2 is deflate; the first two bytes are skipped as a header that the raw
                // DeflateStream does not read. Other codec values are kept as stored.
                using (DeflateStream z = new DeflateStream(new MemoryStream(bytes, 2, bytes.Length - 2), CompressionMode.Decompress))
                {
                    MemoryStream ms = new MemoryStream();
                    z.CopyTo(ms);
                    bytes = ms.ToArray();
                }
            }
            files.Add(new KeyValuePair<string, byte[]>(name, bytes));
        }
        return files;
    }

    // the first (largest) mip of an FSM, decoded from 32-bit ARGB or DXT1/DXT5 to a bitmap
    private static Bitmap Decode(byte[] d)
    {
        // Header: big-endian 16-bit width and height at 0 and 2, format at 8; pixel data starts at
        // 20.
        int w = (d[0] << 8) | d[1], h = (d[2] << 8) | d[3];
        uint format = Be32(d, 8);
        // Sizes of zero or over 4096 are rejected, which also bounds the pixel array.
        if (w <= 0 || h <= 0 || w > 4096 || h > 4096) return null;
        int[] px = new int[w * h];
        if (format == 3)
        {
            for (int i = 0; i < w * h; i++)
            {
                int o = 20 + i * 4;
                // Format 3 stores each pixel as A, R, G, B bytes, packed here into one ARGB int.
                px[i] = (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
            }
        }
        else if (format == 5 || format == 7 || format == 9)
        {
            // Format 5 uses 8-byte DXT1 blocks, 7 and 9 16-byte DXT5; a partial edge block, and
            // so a size under 4, still gets a whole block.
            int block = format == 5 ? 8 : 16, bw = (w + 3) / 4, bh = (h + 3) / 4;
            // E.g. a 10-pixel width gives bw = 3 blocks, or 12 columns, and the last two are
            // dropped by the bounds check below.
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    int o = 20 + (by * bw + bx) * block;
                    // Words in the block are big-endian 16-bit, so u(k) reads word k; half puts
                    // the colour words at word 0 for DXT1 and word 4 for DXT5, after the alpha
                    // words.
                    Func<int, int> u = (k => (d[o + 2 * k] << 8) | d[o + 2 * k + 1]);
                    int half = block / 2 - 4, r = u(half), g = u(half + 1);
                    long indices = u(half + 2) | ((long)u(half + 3) << 16);
                    int[][] col = new int[4][];
                    col[0] = Rgb565(r); col[1] = Rgb565(g);
                    // DXT1 uses four opaque colours when the first endpoint is greater, otherwise
                    // three with index 3 as transparent black; DXT5 always uses four.
                    bool four = r > g || block == 16;
                    col[2] = new int[3]; col[3] = new int[3];
                    for (int k = 0; k < 3; k++)
                    {
                        // Four-colour mode mixes the endpoints at thirds; three-colour mode takes
                        // their midpoint.
                        col[2][k] = four ? (2 * col[0][k] + col[1][k]) / 3 : (col[0][k] + col[1][k]) / 2;
                        col[3][k] = four ? (col[0][k] + 2 * col[1][k]) / 3 : 0;
                    }
                    int[] alpha = new int[16];
                    if (block == 16)
                    {
                        // The two alpha endpoints share word 0, low byte first, and 48 bits of
                        // 3-bit indices follow in words 1 to 3.
                        int a0 = u(0) & 0xFF, a1 = u(0) >> 8;
                        ulong aw = (ulong)u(1) | ((ulong)u(2) << 16) | ((ulong)u(3) << 32);
                        int[] table = new int[8];
                        table[0] = a0; table[1] = a1;
                        for (int i = 2; i < 8; i++)
                            table[i] = a0 > a1 ? ((8 - i) * a0 + (i - 1) * a1) / 7 : (i == 6 ? 0 : (i == 7 ? 255 : ((6 - i) * a0 + (i - 1) * a1) / 5));
                        for (int i = 0; i < 16; i++) alpha[i] = table[(int)((aw >> (3 * i)) & 7)];
                    }
                    else for (int i = 0; i < 16; i++) alpha[i] = !four && ((indices >> (2 * i)) & 3) == 3 ? 0 : 255;
                    for (int i = 0; i < 16; i++)
                    {
                        // Pixel i of the block is row-major: column i % 4, row i / 4.
                        int x = bx * 4 + (i % 4), y = by * 4 + (i / 4);
                        if (x >= w || y >= h) continue;
                        int[] c = col[(int)((indices >> (2 * i)) & 3)];
                        px[y * w + x] = (alpha[i] << 24) | (c[0] << 16) | (c[1] << 8) | c[2];
                    }
                }
        }
        else return null;
        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        BitmapData l = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // One copy fills the whole bitmap because 32-bit rows carry no padding, so the stride
        // equals w * 4.
        Marshal.Copy(px, 0, l.Scan0, px.Length);
        bmp.UnlockBits(l);
        return bmp;
    }
    /// <summary>
    /// Expands the 5-6-5 bit fields to 0..255 each; e.g. a red field of 16 gives 16 * 255 / 31 =
    /// 131.
    /// </summary>
    private static int[] Rgb565(int c) { return new int[] { ((c >> 11) & 31) * 255 / 31, ((c >> 5) & 63) * 255 / 63, (c & 31) * 255 / 31 }; }

    // djh2_record_grooves: luminance of the platter grooves, up to 198 columns from x 48
    private static byte[,] s_grooves;
    public static byte[,] GrooveLuminance()
    {
        // Built once from the bitmap; a missing texture is not cached, so the next call tries
        // again.
        if (s_grooves == null)
        {
            Bitmap bmp = Get("djh2_record_grooves");
            if (bmp == null) return null;
            BitmapData l = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] px = new int[bmp.Width * bmp.Height];
            Marshal.Copy(l.Scan0, px, 0, px.Length);
            bmp.UnlockBits(l);
            int left = Math.Min(48, bmp.Width - 1);
            // Both clamps keep at least one column in range; e.g. a 100-pixel-wide texture gives
            // left 48 and 52 columns.
            int width = Math.Max(1, Math.Min(198, bmp.Width - left));
            s_grooves = new byte[bmp.Height, width];
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < width; x++)
                {
                    int c = px[y * bmp.Width + left + x];
                    // Integer weights of 30, 59 and 11 percent for red, green and blue.
                    s_grooves[y, x] = (byte)(((c >> 16) & 255) * 30 / 100 + ((c >> 8) & 255) * 59 / 100 + (c & 255) * 11 / 100);
                }
        }
        return s_grooves;
    }

    // dj2streams: red and green of the 48 px lane at x 680..727 on row 64
    private static float[,] s_lane;
    public static float[,] LaneProfile()
    {
        if (s_lane != null) return s_lane;
        Bitmap bmp = Get("dj2streams");
        // A texture that is too small returns null without caching, so later calls check again.
        if (bmp == null || bmp.Width < 728 || bmp.Height < 65) return null;
        s_lane = new float[48, 2];
        for (int i = 0; i < 48; i++)
        {
            Color c = bmp.GetPixel(680 + i, 64);
            // Channels are scaled to 0..1; blue and alpha are not kept.
            s_lane[i, 0] = c.R / 255f; s_lane[i, 1] = c.G / 255f;
        }
        return s_lane;
    }

    // red and green of row 200, x 44..110, per texture name
    private static Dictionary<string, float[,]> s_edges = new Dictionary<string, float[,]>();
    public static float[,] EdgeProfile(string name)
    {
        float[,] g;
        // Only successful profiles are cached; a missing or too small texture is checked again on
        // each call.
        if (s_edges.TryGetValue(name, out g)) return g;
        Bitmap bmp = Get(name);
        if (bmp == null || bmp.Width < 111 || bmp.Height < 201) return null;
        g = new float[67, 2];
        for (int i = 0; i < 67; i++)
        {
            Color c = bmp.GetPixel(44 + i, 200);
            g[i, 0] = c.R / 255f; g[i, 1] = c.G / 255f;
        }
        s_edges[name] = g;
        return g;
    }

    // whole-texture ARGB cache for pixel-space readings
    private static Dictionary<string, int[]> s_pixels = new Dictionary<string, int[]>();
    public static int[] Pixels(string name)
    {
        int[] px;
        // The cached array itself is returned, so a change made by a caller shows in later calls.
        if (s_pixels.TryGetValue(name, out px)) return px;
        Bitmap bmp = Get(name);
        if (bmp == null) return null;
        BitmapData d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        px = new int[bmp.Width * bmp.Height];
        Marshal.Copy(d.Scan0, px, 0, px.Length);
        bmp.UnlockBits(d);
        s_pixels[name] = px;
        return px;
    }

    // colour matrices for drawing: Grey lays the texture down as luminance scaled by
    // bright, Tint scales each channel by a colour; both set the alpha
    public static ImageAttributes Grey(float bright, float alpha)
    {
        // Each output channel is bright times (0.30 R + 0.59 G + 0.11 B), and the source alpha is
        // multiplied by alpha.
        float lr = 0.30f * bright, lg = 0.59f * bright, lb = 0.11f * bright;
        ColorMatrix m = new ColorMatrix(new float[][] {
            new float[] { lr, lr, lr, 0, 0 }, new float[] { lg, lg, lg, 0, 0 },
            new float[] { lb, lb, lb, 0, 0 }, new float[] { 0, 0, 0, alpha, 0 },
            new float[] { 0, 0, 0, 0, 1 } });
        ImageAttributes a = new ImageAttributes();
        a.SetColorMatrix(m);
        return a;
    }
    public static ImageAttributes Tint(Color c, float bright, float alpha)
    {
        // The diagonal scales R, G and B by the colour's own channel and bright; e.g. a white tint
        // at bright 1 leaves the colours unchanged.
        ColorMatrix m = new ColorMatrix(new float[][] {
            new float[] { c.R / 255f * bright, 0, 0, 0, 0 }, new float[] { 0, c.G / 255f * bright, 0, 0, 0 },
            new float[] { 0, 0, c.B / 255f * bright, 0, 0 }, new float[] { 0, 0, 0, alpha, 0 },
            new float[] { 0, 0, 0, 0, 1 } });
        ImageAttributes a = new ImageAttributes();
        a.SetColorMatrix(m);
        return a;
    }
}
