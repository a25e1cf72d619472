/*
 * Loads a binary triangle mesh once in the constructor, then repaints it from scratch on every
 * Paint of a double-buffered panel using the current yaw, pitch and zoom. The mouse handlers only
 * change those three values and invalidate the panel, so all projection work stays in Draw. Draw
 * centres the model on its bounding box, rotates it with no perspective, sorts triangles back to
 * front and fills each with one flat colour scaled by a fixed light. The two buttons close the
 * dialog with OK or Cancel through their DialogResult, and the caller acts on that result.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Lets the player look at the model before anything is built.
/// It reads a preview file of triangles and draws them: each vertex in its own colour
/// (or its part's colour), with the markers on top.
/// You can drag it round to see it from any side.
/// </summary>
class PreviewForm : Form
{
    /// <summary>
    /// Three floats (x, y, z) per vertex, and tri holds three vertex indices per triangle; both
    /// start empty so Draw shows "(no preview)" when nothing could be read.
    /// </summary>
    float[] pos = new float[0];
    int[] tri = new int[0];
    /// <summary>
    /// One byte per vertex: 0 takes the texture colour, 1 is grey, and 2 or more picks a marker
    /// colour, with values past the table using its last entry.
    /// </summary>
    byte[] partOf = new byte[0];
    byte[] rgb;                                              // texture colour per vertex (3 bytes each)
    static readonly Color[] MarkerColours = { Color.FromArgb(50, 128, 255), Color.FromArgb(50, 230, 75), Color.FromArgb(255, 140, 25), Color.FromArgb(255, 230, 25) };
    float yaw = 0.6f, pitch = 0.35f, zoom = 1f;
    readonly Panel view = new DoubleBufferedPanel();
    bool dragging;
    Point dragFrom;

    public PreviewForm(string title, string note, string previewFile)
    {
        Text = title;
        Size = new Size(900, 700);
        MinimumSize = new Size(600, 450);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9F);
        Read(previewFile);
        view.Dock = DockStyle.Fill;
        view.BackColor = Color.FromArgb(40, 40, 46);
        view.Paint += (s, e) => Draw(e.Graphics, view.ClientSize);
        view.MouseDown += (s, e) => { dragging = true; dragFrom = e.Location; };
        view.MouseUp += (s, e) => dragging = false;
        view.MouseMove += (s, e) => {
            if (!dragging) return;
            yaw += (e.X - dragFrom.X) * 0.01F;
            // 100 pixels of drag turn the model by 1 radian; pitch is held within ±1.4 radians so
            // the view never tips past straight up or down, and dragFrom moves each time so every
            // event adds only the change since the last one.
            pitch = Math.Max(-1.4F, Math.Min(1.4F, pitch + (e.Y - dragFrom.Y) * 0.01F));
            dragFrom = e.Location;
            view.Invalidate();
        };
        // Each wheel notch multiplies or divides by 1.15, kept between 0.3 and 8; two notches in
        // from 1 give 1.3225.
        view.MouseWheel += (s, e) => { zoom = Math.Max(0.3F, Math.Min(8F, zoom * (e.Delta > 0 ? 1.15F : 1 / 1.15F))); view.Invalidate(); };
        view.Resize += (s, e) => view.Invalidate();

        // With right-to-left flow the first button added, "Make it", sits at the far right, with
        // Cancel and then the note to its left.
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var ok = new Button { Text = "Make it", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        bottom.Controls.Add(ok);
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(new Label { Text = note + "   Drag to turn, mouse wheel to zoom.", AutoSize = true, Margin = new Padding(3, 8, 20, 3), ForeColor = Color.DimGray });
        // The fill panel is added before the bottom bar so the bar claims its docked strip first
        // and the view covers only the space left.
        Controls.Add(view);
        Controls.Add(bottom);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// DoubleBuffered is a protected property, so a subclass sets it; painting then goes to an
    /// off-screen buffer and the model doesn't flicker while being dragged.
    /// </summary>
    class DoubleBufferedPanel : Panel { public DoubleBufferedPanel() { DoubleBuffered = true; } }

    /// <summary>
    /// Expects four magic characters, vertex count, triangle count, the positions, the triangle
    /// indices, one part byte per vertex, two skipped blocks of 1 and 4 bytes per vertex, then an
    /// optional RGB block.
    /// </summary>
    void Read(string file)
    {
        try
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
            {
                if (new string(r.ReadChars(4)) != "DJPV") return;
                int v = r.ReadInt32(), t = r.ReadInt32();
                pos = new float[v * 3];
                for (int i = 0; i < pos.Length; i++) pos[i] = r.ReadSingle();
                tri = new int[t * 3];
                for (int i = 0; i < tri.Length; i++) tri[i] = r.ReadInt32();
                partOf = r.ReadBytes(v); r.ReadBytes(v); r.ReadBytes(v * 4);
                // The colour block is read only when at least three bytes per vertex remain, so a
                // file without it still previews.
                if (r.BaseStream.Position + v * 3 <= r.BaseStream.Length) rgb = r.ReadBytes(v * 3);
            }
        }
        catch { pos = new float[0]; tri = new int[0]; }
    }

    void Draw(Graphics g, Size size)
    {
        g.Clear(view.BackColor);
        int v = pos.Length / 3, t = tri.Length / 3;
        if (v == 0 || t == 0) { g.DrawString("(no preview)", Font, Brushes.Gray, 10, 10); return; }
        // The bounding box gives the centre the model turns about and its largest extent for
        // scaling.
        float[] lo = { float.MaxValue, float.MaxValue, float.MaxValue }, hi = { float.MinValue, float.MinValue, float.MinValue };
        for (int i = 0; i < v; i++) for (int k = 0; k < 3; k++)
        {
            lo[k] = Math.Min(lo[k], pos[i * 3 + k]);
            hi[k] = Math.Max(hi[k], pos[i * 3 + k]);
        }
        float cx = (lo[0] + hi[0]) / 2, cy = (lo[1] + hi[1]) / 2, cz = (lo[2] + hi[2]) / 2;
        float radius = Math.Max(hi[0] - lo[0], Math.Max(hi[1] - lo[1], hi[2] - lo[2]));
        // The largest extent maps to 85% of the smaller panel side times zoom; in an 800 by 600
        // panel a model 10 units across gets 51 pixels per unit at zoom 1, and Math.Max keeps a
        // flat or tiny model from dividing by zero.
        float scale = zoom * 0.85F * Math.Min(size.Width, size.Height) / Math.Max(1F, radius);
        float rot = yaw + (float)Math.PI;                    // start facing the model
        float cyaw = (float)Math.Cos(rot), syaw = (float)Math.Sin(rot);
        float cp = (float)Math.Cos(pitch), sp = (float)Math.Sin(pitch);
        float[] sx = new float[v], sy = new float[v];
        float[] vx = new float[v], vy = new float[v], vz = new float[v];
        for (int i = 0; i < v; i++)
        {
            float x = pos[i * 3] - cx, y = pos[i * 3 + 1] - cy, z = pos[i * 3 + 2] - cz;
            float x1 = x * cyaw + z * syaw, z1 = -x * syaw + z * cyaw;          // turn round the up axis
            float y2 = y * cp - z1 * sp, z2 = y * sp + z1 * cp;                  // tip up or down
            vx[i] = x1; vy[i] = y2; vz[i] = z2;
            // A plain orthographic projection: depth never affects size, and y is subtracted
            // because screen y grows downward.
            sx[i] = size.Width / 2F + x1 * scale;
            sy[i] = size.Height / 2F - y2 * scale;
        }
        // Painter's order: triangles are sorted by the sum of their three depths, largest first,
        // so those with smaller z are drawn over them.
        int[] order = Enumerable.Range(0, t).OrderByDescending(k => vz[tri[k * 3]] + vz[tri[k * 3 + 1]] + vz[tri[k * 3 + 2]]).ToArray();
        PointF[] pts = new PointF[3];
        // Without anti-aliasing, neighbouring triangles meet edge to edge instead of leaving faint
        // blended seams.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        foreach (int k in order)
        {
            int a = tri[k * 3], b = tri[k * 3 + 1], c = tri[k * 3 + 2];
            float e1x = vx[b] - vx[a], e1y = vy[b] - vy[a], e1z = vz[b] - vz[a];
            float e2x = vx[c] - vx[a], e2y = vy[c] - vy[a], e2z = vz[c] - vz[a];
            // The face normal is the cross product of two edges; its length is zero for a
            // degenerate triangle.
            float nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
            float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Brightness runs from 0.45 to about 1 by how closely the normal lines up with a fixed
            // light direction, taken as an absolute value so either winding lights alike; a normal
            // of (0, 1, 0) gives 0.45 + 0.55 × 0.6 = 0.78, and a degenerate triangle gets 0.7.
            float shade = len > 0 ? 0.45F + 0.55F * Math.Abs((nx * -0.3F + ny * 0.6F + nz * -0.75F) / len) : 0.7F;
            // The whole triangle takes the part and colour of its first vertex only.
            int part = partOf.Length > a ? partOf[a] : 0;
            Color cb = part == 1 ? Color.FromArgb(150, 150, 155) : part >= 2 ? MarkerColours[Math.Min(part - 2, MarkerColours.Length - 1)] :
                (rgb != null ? Color.FromArgb(rgb[a * 3], rgb[a * 3 + 1], rgb[a * 3 + 2]) : Color.FromArgb(200, 200, 200));
            // The light vector is slightly longer than 1, so shade can pass 1 a little; the clamp
            // keeps each channel a valid 0 to 255 value.
            int rr = (int)Math.Min(255, cb.R * shade), gg = (int)Math.Min(255, cb.G * shade), bb = (int)Math.Min(255, cb.B * shade);
            pts[0] = new PointF(sx[a], sy[a]); pts[1] = new PointF(sx[b], sy[b]); pts[2] = new PointF(sx[c], sy[c]);
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(rr, gg, bb)))
                g.FillPolygon(fill, pts);
        }
    }
}
