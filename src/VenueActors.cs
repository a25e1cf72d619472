/*
 * Loads a binary file of textures, skinned models, animation clips and placed actors, then builds
 * a WPF Model3DGroup in which every actor is a set of GeometryModel3D parts. Build must run first:
 * it creates the instances and shared materials, but leaves geometry unset. Each Update call then
 * picks a clip per actor from a Moment, samples it, skins the vertices on the CPU and hands the
 * resulting meshes to the parts. Skins are cached by a key string, so actors sharing a model and
 * clip share one mesh set and one pose. Bone matrices everywhere are row-major 3x4 affine arrays
 * of 12 floats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

// Venue actors: skinned people on stage that react to the mix, including
// which DJ move is pressed. Assets come from a prebaked file of encoded
// textures and float arrays.
class VenueActors {
    /// <summary>
    /// One drawable piece of a model, held as parallel per-vertex arrays: vertex v owns
    /// Pos[3v..3v+2], Uv[2v..2v+1], and J and W at [4v..4v+3]. Idx holds triangle vertex indices,
    /// three per triangle.
    /// </summary>
    public class Part {
        public int Tex;           // index into Textures, -1 none
        public float[] Pos;       // xyz
        public float[] Uv;        // 0..1
        public float[] W;         // 4 per vertex
        public byte[] J;          // skin bone per influence
        public int[] Idx;
    }
    /// <summary>
    /// Bones and InvBind are parallel, and the bytes in Part.J index into them.
    /// </summary>
    public class Model {
        public string Name;
        public string[] Bones;
        public float[][] InvBind; // 12 floats each
        public List<Part> Parts = new List<Part>();
    }
    public class Anim {
        public string Name;
        public float Fps;
        public int Frames;
        public string[] Bones;
        public float[] World;     // frames x bones x 12
        /// <summary>
        /// For example, 31 frames at 30 fps last exactly 1 second, because the last frame sits at
        /// time (Frames-1)/Fps.
        /// </summary>
        public double Duration { get { return (Frames - 1) / Fps; } }
    }
    /// <summary>
    /// Place is row-major 3x4, with translation at indices 3, 7 and 11 in file units, which Build
    /// scales by 1/100.
    /// </summary>
    public class Actor {
        public string Kind;       // crowd | dancer | dj
        public int Model;
        public float[] Place;     // 12 floats
        public int[] Anims;       // one per crowd level, or DJ moves
    }
    public readonly List<byte[]> Textures = new List<byte[]>();
    public readonly List<Model> Models = new List<Model>();
    public readonly List<Anim> Anims = new List<Anim>();
    public readonly List<Actor> Actors = new List<Actor>();

    /// <summary>
    /// The file is read strictly in this order: the magic, a skipped uint32, then textures, models,
    /// animations and actors, each section starting with a uint32 count.
    /// </summary>
    public static VenueActors Load(string path) {
        var v = new VenueActors();
        using (var r = new BinaryReader(File.OpenRead(path))) {
            if (new string(r.ReadChars(4)) != "DJVA")
                throw new InvalidDataException("not a venue actors file");
            r.ReadUInt32(); // unused
            // Strings are a uint16 count of characters followed by those characters, decoded by
            // the reader's encoding.
            Func<string> S = () => new string(r.ReadChars(r.ReadUInt16()));
            // Raw bytes are copied straight into floats in machine byte order. If the stream ends
            // early, ReadBytes returns fewer bytes and the rest of the array stays zero.
            Func<int, float[]> F = n => {
                byte[] b = r.ReadBytes(n * 4);
                var a = new float[n];
                Buffer.BlockCopy(b, 0, a, 0, b.Length);
                return a;
            };
            int count = (int)r.ReadUInt32();
            for (int i = 0; i < count; i++)
                v.Textures.Add(r.ReadBytes((int)r.ReadUInt32()));
            count = (int)r.ReadUInt32();
            for (int i = 0; i < count; i++) {
                var m = new Model { Name = S() };
                int bones = (int)r.ReadUInt32();
                m.Bones = new string[bones];
                m.InvBind = new float[bones][];
                for (int b = 0; b < bones; b++) { m.Bones[b] = S(); m.InvBind[b] = F(12); }
                int parts = (int)r.ReadUInt32();
                for (int p = 0; p < parts; p++) {
                    var part = new Part { Tex = r.ReadInt32() };
                    int nv = (int)r.ReadUInt32();
                    // Per-vertex arrays appear in the file as positions, then UVs, then four bone
                    // bytes, then four weights, followed by the index count and the indices.
                    part.Pos = F(nv * 3); part.Uv = F(nv * 2);
                    part.J = r.ReadBytes(nv * 4);
                    part.W = F(nv * 4);
                    int ni = (int)r.ReadUInt32();
                    var idx = new int[ni];
                    var ib = r.ReadBytes(ni * 4);
                    Buffer.BlockCopy(ib, 0, idx, 0, ib.Length);
                    part.Idx = idx;
                    m.Parts.Add(part);
                }
                v.Models.Add(m);
            }
            count = (int)r.ReadUInt32();
            for (int i = 0; i < count; i++) {
                var a = new Anim { Name = S(), Fps = r.ReadSingle(), Frames = (int)r.ReadUInt32() };
                int bones = (int)r.ReadUInt32();
                a.Bones = new string[bones];
                for (int b = 0; b < bones; b++) a.Bones[b] = S();
                // The World array is laid out as frame-major, then bone, then 12 floats, which is
                // the layout Pose uses to compute its offsets.
                a.World = F(a.Frames * bones * 12);
                v.Anims.Add(a);
            }
            count = (int)r.ReadUInt32();
            for (int i = 0; i < count; i++) {
                var a = new Actor { Kind = S(), Model = r.ReadInt32(), Place = F(12) };
                int n = (int)r.ReadUInt32();
                a.Anims = new int[n];
                // These entries index Anims, and -1 is accepted. Update and FindDj skip negative
                // entries.
                for (int j = 0; j < n; j++) a.Anims[j] = r.ReadInt32();
                v.Actors.Add(a);
            }
        }
        return v;
    }

    private readonly Dictionary<int, Brush> brushes = new Dictionary<int, Brush>();
    // Skinned output, one mesh per part. Instances of the same model playing
    // the same kind of clip share a skin.
    class Skin {
        public Model Model;
        public MeshGeometry3D[] Meshes;
        public int[] BoneOf;
        public float[] Matrices;  // bones x 12
        public string ShownKey;   // clip signature last computed
    }
    private readonly Dictionary<string, Skin> skins = new Dictionary<string, Skin>();

    /// <summary>
    /// Both decoded brushes and the gray fallback are cached per texture index, so a missing index
    /// or an image that fails to decode is tried only once.
    /// </summary>
    private Brush Brush(int tex) {
        Brush b;
        if (brushes.TryGetValue(tex, out b)) return b;
        b = Brushes.Gray;
        if (tex >= 0 && tex < Textures.Count) try {
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = new MemoryStream(Textures[tex]);
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit(); img.Freeze();
            // An absolute 1x1 viewport makes one image copy span one UV unit. With tiling,
            // coordinates outside 0..1 repeat the image.
            b = new ImageBrush(img) { TileMode = TileMode.Tile,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, 1, 1) };
            b.Freeze();
        } catch { }
        brushes[tex] = b;
        return b;
    }

    // Places every actor, scaled down by 100. maxCrowd caps the audience to
    // the members nearest the stage.
    public Model3DGroup Group;
    public int CrowdShown;
    /// <summary>
    /// Rebuilding drops every instance and cached skin. The parts have no Geometry until the next
    /// Update attaches skin meshes.
    /// </summary>
    public Model3DGroup Build(Point3D stageAt, int maxCrowd) {
        Group = new Model3DGroup();
        instances.Clear(); skins.Clear();
        materials = new DiffuseMaterial[Textures.Count + 1];
        // Crowd members are ranked by squared distance from their scaled translation to stageAt.
        // For example, with maxCrowd 50, only the 50 nearest are built.
        var crowd = Actors.Where(a => a.Kind == "crowd")
            .OrderBy(a => Math.Pow(a.Place[3] / 100f - stageAt.X, 2)
                + Math.Pow(a.Place[7] / 100f - stageAt.Y, 2)
                + Math.Pow(a.Place[11] / 100f - stageAt.Z, 2))
            .Take(maxCrowd).ToList();
        CrowdShown = crowd.Count;
        foreach (Actor a in Actors.Where(x => x.Kind != "crowd").Concat(crowd)) {
            if (a.Model < 0 || a.Model >= Models.Count) continue;
            var inst = new Instance { Actor = a };
            Model m = Models[a.Model];
            float[] p = a.Place;
            // WPF's Matrix3D uses row vectors, so the 3x4 placement is written transposed, and its
            // translation lands in the offset row.
            var mat = new Matrix3D(p[0], p[4], p[8], 0, p[1], p[5], p[9], 0,
                                   p[2], p[6], p[10], 0, p[3], p[7], p[11], 1);
            // Appending the scale applies it after placement, so the translation shrinks too: 500
            // file units become 5.
            mat.Append(new Matrix3D(0.01, 0, 0, 0, 0, 0.01, 0, 0, 0, 0, 0.01, 0,
                                    0, 0, 0, 1));
            var tr = new MatrixTransform3D(mat); tr.Freeze();
            for (int pi = 0; pi < m.Parts.Count; pi++) {
                int tex = m.Parts[pi].Tex;
                // One DiffuseMaterial per texture, reused for every part that
                // wears it.
                int key = tex + 1; // -1 (untextured) maps to slot 0
                if (materials[key] == null) {
                    materials[key] = new DiffuseMaterial(Brush(tex)) { AmbientColor = Color.FromRgb(200, 200, 200), Color = Colors.Black };
                    materials[key].Freeze();
                }
                // One material serves both sides.
                var gm = new GeometryModel3D { Material = materials[key], BackMaterial = materials[key],
                    Transform = tr };
                // The part index is kept so Update can fetch the matching mesh from whichever Skin
                // the instance shows.
                inst.Parts.Add(Tuple.Create(gm, pi));
                Group.Children.Add(gm);
            }
            instances.Add(inst);
        }
        return Group;
    }

    // One mesh per part, shared by every instance using the same key. Only
    // the positions change afterwards.
    private Skin SkinFor(Model m, int modelIndex, string key) {
        Skin s;
        if (skins.TryGetValue(key, out s)) return s;
        s = new Skin { Model = m };
        s.Meshes = new MeshGeometry3D[m.Parts.Count];
        s.Matrices = new float[m.Bones.Length * 12];
        for (int pi = 0; pi < m.Parts.Count; pi++) {
            Part p = m.Parts[pi];
            var mesh = new MeshGeometry3D();
            var uv = new PointCollection(p.Uv.Length / 2);
            for (int i = 0; i < p.Uv.Length; i += 2)
                uv.Add(new Point(p.Uv[i], p.Uv[i + 1]));
            uv.Freeze(); mesh.TextureCoordinates = uv;
            var idx = new Int32Collection(p.Idx);
            idx.Freeze(); mesh.TriangleIndices = idx;
            var pos = new Point3DCollection(p.Pos.Length / 3);
            for (int i = 0; i < p.Pos.Length; i += 3)
                pos.Add(new Point3D(p.Pos[i], p.Pos[i + 1], p.Pos[i + 2]));
            mesh.Positions = pos;
            s.Meshes[pi] = mesh;
        }
        skins[key] = s; return s;
    }

    // Model-to-world for every bone: invbind, then the bone's world at the
    // sampled time. Bones the clip does not name fall back to identity.

    private void Pose(Model m, Anim a, double t, bool loop, float[] into,
                      Anim b, double tb, double weight) {
        // Looping wraps the time, including negative times, and non-looping clamps it. For
        // example, Duration 1, Fps 30 and t=2.5 give 0.5, which is frame 15. A non-looping t=5
        // clamps to 1, giving frame 30.
        Func<Anim, double, int> frameOf = (an, time) => {
            double d = an.Duration;
            if (d <= 0) return 0;
            time = loop ? ((time % d) + d) % d : Math.Max(0, Math.Min(d, time));
            return Math.Min(an.Frames - 1, (int)(time * an.Fps));
        };
        int[] map = BoneMap(m, a);
        int f = frameOf(a, t), fb = b != null ? frameOf(b, tb) : 0;
        int[] mapB = b != null ? BoneMap(m, b) : null;
        var mine = new float[12];
        for (int i = 0; i < m.Bones.Length; i++) {
            int ai = map[i];
            if (ai < 0) { SetIdentity(into, i); continue; }
            Array.Copy(a.World, (f * a.Bones.Length + ai) * 12, mine, 0, 12);
            // The elements of the two world matrices are blended linearly: weight goes to the
            // current clip and 1-weight to the outgoing one. Bones absent from the outgoing clip
            // keep the current clip's matrix.
            if (mapB != null && mapB[i] >= 0 && weight < 1) {
                int bi = (fb * b.Bones.Length + mapB[i]) * 12;
                for (int k = 0; k < 12; k++)
                    mine[k] = (float)(mine[k] * weight + b.World[bi + k] * (1 - weight));
            }
            // The clip's world is multiplied on the left, so a vertex goes through the inverse
            // bind first and then the sampled world.
            Mul34(mine, m.InvBind[i], into, i * 12);
        }
    }

    /// <summary>
    /// The cache is keyed by model and clip names and is never cleared, not even by Build. Names
    /// match case-insensitively, and if a clip repeats a bone name, its last index wins.
    /// </summary>
    private int[] BoneMap(Model m, Anim a) {
        string key = m.Name + "|" + a.Name;
        int[] map;
        if (boneMaps.TryGetValue(key, out map)) return map;
        var byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < a.Bones.Length; i++) byName[a.Bones[i]] = i;
        map = m.Bones.Select(b => byName.ContainsKey(b) ? byName[b] : -1).ToArray();
        boneMaps[key] = map;
        return map;
    }

    private readonly Dictionary<string, int[]> boneMaps = new Dictionary<string, int[]>();

    /// <summary>
    /// Row-major 3x4 identity: the diagonal sits at offsets 0, 5 and 10 within the 12-float block.
    /// </summary>
    private static void SetIdentity(float[] m, int i) {
        Array.Clear(m, i * 12, 12);
        m[i * 12 + 0] = 1; m[i * 12 + 5] = 1; m[i * 12 + 10] = 1;
    }

    // a*b, both row-major 3x4 affine; the last row stays [0 0 0 1]
    private static void Mul34(float[] a, float[] b, float[] o, int at) {
        // The fourth column adds a's translation, as if b's hidden row [0 0 0 1] were present. So
        // a translation in b is rotated by a before it is offset.
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 4; c++)
                o[at + r * 4 + c] = a[r * 4] * b[c] + a[r * 4 + 1] * b[4 + c]
                    + a[r * 4 + 2] * b[8 + c] + (c == 3 ? a[r * 4 + 3] : 0);
    }

    // Each vertex leans on up to four bones, so positions are skinned on
    // the CPU and written back part by part.

    private static void Apply(Skin s) {
        // Bone indices in J are scaled by 12 to reach a matrix in Matrices.
        var mats = s.Matrices;
        for (int pi = 0; pi < s.Model.Parts.Count; pi++) {
            Part p = s.Model.Parts[pi];
            int nv = p.Pos.Length / 3;
            var pos = new Point3DCollection(nv);
            for (int v = 0; v < nv; v++) {
                double x = p.Pos[v * 3], y = p.Pos[v * 3 + 1], z = p.Pos[v * 3 + 2];
                double ox = 0, oy = 0, oz = 0;
                // Weights are summed without normalizing. A vertex with no positive weight, or
                // only out-of-range bones, ends up at the origin.
                for (int k = 0; k < 4; k++) {
                    float w = p.W[v * 4 + k];
                    if (w <= 0) continue;
                    int bi = p.J[v * 4 + k] * 12;
                    // A bone byte beyond the skin's matrix count is ignored rather than read past
                    // the array.
                    if (bi + 12 > mats.Length) continue;
                    ox += w * (mats[bi] * x + mats[bi + 1] * y + mats[bi + 2] * z + mats[bi + 3]);
                    oy += w * (mats[bi + 4] * x + mats[bi + 5] * y + mats[bi + 6] * z + mats[bi + 7]);
                    oz += w * (mats[bi + 8] * x + mats[bi + 9] * y + mats[bi + 10] * z + mats[bi + 11]);
                }
                pos.Add(new Point3D(ox, oy, oz));
            }
            // A fresh frozen collection replaces the mesh's positions on every call.
            pos.Freeze();
            s.Meshes[pi].Positions = pos;
        }
    }

    /// <summary>
    /// A snapshot of the mix handed to Update, once per call.
    /// </summary>
    public class Moment {
        public double Seconds;
        public double Beat;
        public double Bpm;
        public int CrowdLevel;
        public bool Euphoria;
        public string DjMove;      // current move while held, else null
        public double DjSince;     // seconds into it
        public string DjPrev;      // move still easing out, else null
        public double DjPrevSince;
    }

    private class Instance {
        public Actor Actor;
        public List<Tuple<GeometryModel3D, int>> Parts = new List<Tuple<GeometryModel3D, int>>();
        public Skin Shown;         // geometry currently on this instance's parts
    }

    private DiffuseMaterial[] materials;
    private readonly List<Instance> instances = new List<Instance>();

    /// <summary>
    /// Update walks every built instance, chooses a clip and time, poses its skin only when the
    /// sampled frame changes, and swaps the part geometry when the instance moves to another skin.
    /// </summary>
    public void Update(Moment now) {
        foreach (Instance inst in instances) {
            Actor a = inst.Actor;
            Model m = Models[a.Model];
            string key;
            Anim clip = null, handoff = null;
            double t = 0, tb = 0, weight = 1;
            bool loop = true;
            if (a.Kind == "crowd" || a.Kind == "dancer") {
                // Crowd members index their Anims by crowd level, and dancers use slot 1 during
                // euphoria and slot 0 otherwise.
                int level = a.Kind == "crowd" ? now.CrowdLevel : (now.Euphoria ? 1 : 0);
                int ai = level < a.Anims.Length ? a.Anims[level] : -1;
                // When the level has no slot or its slot is -1, the first non-negative clip is
                // used instead. If there is none, the actor stays at rest.
                if (ai < 0 && a.Anims.Length > 0) ai = a.Anims.Where(x => x >= 0).DefaultIfEmpty(-1).First();
                if (ai < 0) { key = a.Model + " rest"; }
                else {
                    clip = Anims[ai];
                    // Beats are turned into seconds at a fixed 110 bpm, which keeps the clip in
                    // step with the beat. For example, beat 11 plays the clip at 6 seconds.
                    t = now.Beat * 60.0 / 110.0; // crowd cycle at 110 bpm
                    key = a.Model + " " + ai;
                }
            } else if (a.Kind == "dj") {
                clip = FindDj(a, now.DjMove);
                handoff = FindDj(a, now.DjPrev);
                // The blend weight ramps from 0 when the move starts to 1 at 0.1 s. At 0.05 s, the
                // new and released moves each weigh 0.5.
                t = now.DjSince; tb = now.DjPrevSince;
                // Only idle moves loop, and other moves hold their last frame.
                loop = now.DjMove != null && now.DjMove.EndsWith("idle");
                // the outgoing move releases over 100 ms
                weight = handoff == null ? 1 : Math.Min(1, now.DjSince / 0.1);
                key = a.Model + " dj";
            } else key = a.Model + " rest";
            Skin s = SkinFor(m, a.Model, key);
            // The key names the clip and frame, plus the handoff frame and a weight rounded to 0.1
            // while blending. Because of this, instances sharing a skin pose it once per Update,
            // and time changes within one frame cost nothing.
            string clipKey = clip == null ? "rest" : clip.Name + "@" + Frame(clip, t, loop)
                + (weight < 1 && handoff != null ? "|" + handoff.Name + "@" + Frame(handoff, tb, true)
                   + "/" + weight.ToString("0.0") : "");
            if (s.ShownKey != clipKey) {
                // A skin posed before goes back to rest when its clip ends, as the DJ's does when
                // a move is released.
                bool posed = s.ShownKey != null;
                s.ShownKey = clipKey;
                // A never-posed skin still holds the bind positions from SkinFor, so the rest
                // branch rewrites only after a pose or when positions are missing.
                if (clip != null) { Pose(m, clip, t, loop, s.Matrices, weight < 1 ? handoff : null, tb, weight); Apply(s); }
                else if (posed || s.Meshes[0].Positions == null || s.Meshes[0].Positions.Count == 0) Apply(RestSkin(s));
                // else: the bind pose is already written
            }
            // Geometry is reassigned only when the instance switches skins, for example when the
            // crowd level selects another clip.
            if (!ReferenceEquals(inst.Shown, s)) {
                inst.Shown = s;
                foreach (var pair in inst.Parts)
                    pair.Item1.Geometry = s.Meshes[pair.Item2];
            }
        }
    }

    /// <summary>
    /// Works like Pose's frame lookup but without the Frames-1 cap. It is used only to build
    /// comparison keys.
    /// </summary>
    private static int Frame(Anim a, double t, bool loop) {
        double d = a.Duration;
        if (d <= 0) return 0;
        t = loop ? ((t % d) + d) % d : Math.Max(0, Math.Min(d, t));
        return (int)(t * a.Fps);
    }

    /// <summary>
    /// Setting every bone to identity makes Apply reproduce the bind positions.
    /// </summary>
    private static Skin RestSkin(Skin s) {
        for (int b = 0; b < s.Model.Bones.Length; b++) SetIdentity(s.Matrices, b);
        // With no bones, 3072 floats make 256 identity matrices, one for each value a bone byte in
        // J can take.
        if (s.Model.Bones.Length == 0)
            s.Matrices = new float[3072].Select((v, k) =>
                k % 12 == 0 || k % 12 == 5 || k % 12 == 10 ? 1f : 0f).ToArray();
        return s;
    }

    /// <summary>
    /// The first of the actor's clips named "dj " followed by the move wins, and a null move means
    /// no clip.
    /// </summary>
    private Anim FindDj(Actor a, string move) {
        if (move == null) return null;
        foreach (int i in a.Anims)
            if (i >= 0 && Anims[i].Name == "dj " + move) return Anims[i];
        return null;
    }

    // One line per part of every instance outside the crowd.
    public IEnumerable<string> Describe() {
        // Only instances from the last Build are listed, and bounds stay empty until Update has
        // given the parts geometry.
        foreach (Instance i in instances.Where(x => x.Actor.Kind != "crowd"))
            foreach (var part in i.Parts)
                yield return i.Actor.Kind + " " + Models[i.Actor.Model].Name
                    + " part " + part.Item2 + ": " + part.Item1.Bounds;
    }

    // Looks, for a move name, through the dj animations.
    public bool HasDjMove(string move) {
        // This checks the loaded actors rather than the built instances, so it works before Build.
        return Actors.Any(a => a.Kind == "dj" && FindDj(a, move) != null);
    }
}
