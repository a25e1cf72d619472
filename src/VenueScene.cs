using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Media.Media3D;

// Reads a .glb for the stage viewport and returns it as plain arrays. The
// glTF addressing (accessor + bufferView + byteOffset) is resolved here once.
class VenueScene
{
    // --------------------------------------------------------------------
    // The file format.
    //
    // A .glb is a small container: 12 bytes of header ("glTF", version,
    // total length), then a JSON chunk, then a binary chunk. Everything
    // interesting in the JSON is a labelled offset into that binary chunk.

    // --------------------------------------------------------------------
    // What comes out of it: one entry per primitive, already walked through
    // the node transforms so the stage model is laid out in stage space.

    public readonly List<Part>   Parts   = new List<Part>();
    public readonly List<Marker> Markers = new List<Marker>();

    public class Part
    {
        public float[] Pos, Uv;
        public byte[]  Col;            // COLOR_0 as byte RGB.
        public int[]   Tri;
        public byte[]  Png;            // baseColorTexture, if the mesh has one.
        public string  Name;
    }
    public class Marker { public string Group; public Point3D At; public double Yaw; }

    public static VenueScene Load(string path)
    {
        byte[] d = File.ReadAllBytes(path);
        if (d.Length < 20 || System.Text.Encoding.ASCII.GetString(d, 0, 4) != "glTF")
            throw new InvalidDataException("not a .glb");

        // The JSON chunk's length sits right after the 12-byte header, and its text starts after
        // its own 8-byte chunk header. That is also why files under 20 bytes are rejected.
        int jsonLen = BitConverter.ToInt32(d, 12);
        // JavaScriptSerializer's default MaxJsonLength is far too small for
        // a large model.
        var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
            .DeserializeObject(System.Text.Encoding.UTF8.GetString(d, 20, jsonLen))
            as Dictionary<string, object>;

        // The BIN chunk is a fixed 8 bytes past the end of the JSON one.
        int binAt = 20 + jsonLen + 8;

        IList views     = List(json, "bufferViews");
        IList accessors = List(json, "accessors");
        IList materials = List(json, "materials");
        IList textures  = List(json, "textures");
        IList images    = List(json, "images");
        IList meshes    = List(json, "meshes");
        IList nodes     = List(json, "nodes");

        Func<int, byte[]> viewBytes = i =>
        {
            var v = (Dictionary<string, object>)views[i];
            int off = v.ContainsKey("byteOffset") ? Convert.ToInt32(v["byteOffset"]) : 0;
            int len = Convert.ToInt32(v["byteLength"]);
            var b = new byte[len];
            Array.Copy(d, binAt + off, b, 0, len);
            return b;
        };

        // Where an accessor's first value sits in the BIN chunk once its own
        // bufferView and offset are taken into account.
        Func<Dictionary<string, object>, int> start = a =>
        {
            var v = (Dictionary<string, object>)views[Convert.ToInt32(a["bufferView"])];
            return binAt + (v.ContainsKey("byteOffset") ? Convert.ToInt32(v["byteOffset"]) : 0)
                         + (a.ContainsKey("byteOffset") ? Convert.ToInt32(a["byteOffset"]) : 0);
        };

        // Any type other than VEC3, VEC2 or SCALAR counts as four components.
        Func<string, int> width = type => type == "VEC3" ? 3 : type == "VEC2" ? 2
                                         : type == "SCALAR" ? 1 : 4;

        // Floats are always 5126, but read through the offset rather than
        // assuming the accessor starts at byte zero of its view.
        Func<int, float[]> floats = i =>
        {
            var a = (Dictionary<string, object>)accessors[i];
            int n = Convert.ToInt32(a["count"]) * width((string)a["type"]);
            var o = new float[n];
            Buffer.BlockCopy(d, start(a), o, 0, n * 4);
            return o;
        };

        // COLOR_0 is accepted as VEC3 or VEC4 and in byte, short or float
        // form, and returned as byte RGB regardless. Its view's byteStride,
        // where there is one, steps from vertex to vertex (a byte or short
        // VEC3 is padded to four-byte steps).
        Func<int, byte[]> colours = i =>
        {
            var a = (Dictionary<string, object>)accessors[i];
            int n = Convert.ToInt32(a["count"]), w = width((string)a["type"]);
            int comp = Convert.ToInt32(a["componentType"]);
            // Any component type other than float (5126) or unsigned byte (5121) is read as a
            // two-byte value.
            int at = start(a), size = comp == 5126 ? 4 : comp == 5121 ? 1 : 2;
            var v = (Dictionary<string, object>)views[Convert.ToInt32(a["bufferView"])];
            // With no byteStride the values are taken as tightly packed: a byte VEC3 steps 3
            // bytes, and a float VEC4 steps 16.
            int stride = v.ContainsKey("byteStride") ? Convert.ToInt32(v["byteStride"]) : w * size;
            var o = new byte[n * 3];
            for (int k = 0; k < n; k++)
                for (int c = 0; c < 3; c++)
                    o[3 * k + c] = comp == 5126 ? (byte)Math.Max(0f, Math.Min(255f, BitConverter.ToSingle(d, at + k * stride + 4 * c) * 255f))
                                 : comp == 5121 ? d[at + k * stride + c]
                                 :                (byte)(BitConverter.ToUInt16(d, at + k * stride + 2 * c) >> 8);
            return o;
        };

        Func<int, int[]> indices = i =>
        {
            var a = (Dictionary<string, object>)accessors[i];
            int at = start(a), n = Convert.ToInt32(a["count"]);
            int comp = Convert.ToInt32(a["componentType"]);
            var o = new int[n];
            for (int k = 0; k < n; k++)
                o[k] = comp == 5125 ? BitConverter.ToInt32(d, at + 4 * k)
                     : comp == 5123 ? BitConverter.ToUInt16(d, at + 2 * k)
                     :                d[at + k];
            return o;
        };

        var scene = new VenueScene();
        var pngCache = new Dictionary<int, byte[]>(); // keyed by image, not mesh

        // A node contributes its mesh under its own transform. Leaf nodes
        // inside a group below "MARKERS" are positions we place rather than
        // render.

        Action<int, Matrix3D, string> walk = null;
        walk = (index, parent, group) =>
        {
            var n = (Dictionary<string, object>)nodes[index];

            // Scale, then rotate, then translate, then the parent transform.
            var m = Matrix3D.Identity;
            if (n.ContainsKey("scale")) { var s = Nums(n["scale"]);
                m.Scale(new Vector3D(s[0], s[1], s[2])); }
            if (n.ContainsKey("rotation")) { var q = Nums(n["rotation"]);
                m.Rotate(new Quaternion(q[0], q[1], q[2], q[3])); }
            if (n.ContainsKey("translation")) { var t = Nums(n["translation"]);
                m.Translate(new Vector3D(t[0], t[1], t[2])); }
            // WPF's Matrix3D multiplies row vectors, so in m * parent the local transform applies
            // first and the parent's second.
            m = m * parent;

            var name = n.ContainsKey("name") ? (string)n["name"] : "";
            // A leaf in a non-empty group becomes a marker even if it also has a mesh, so that
            // mesh is never added to Parts. A direct child of MARKERS still has group "" and is
            // handled as an ordinary node.
            if (group != null && group != "" && !n.ContainsKey("children"))
            {
                // Only leaves count: a parent carries its own transform too
                // and its children would otherwise be collected twice.
                var o = m.Transform(new Point3D(0, 0, 0));
                // The node's origin and its local +Z axis give position and facing. X is negated
                // to match the mirrored mesh positions, and yaw is measured in the mirrored frame:
                // forward (0,0,1) gives 0, and forward (1,0,0) becomes (-1,0,0), giving atan2(-1,
                // 0) = -π/2.
                var f = m.Transform(new Vector3D(0, 0, 1));
                scene.Markers.Add(new Marker { Group = group,
                    At  = new Point3D(-o.X, o.Y, o.Z),
                    Yaw = Math.Atan2(-f.X, f.Z) });
            }
            else if (n.ContainsKey("mesh"))
            {
                var mesh = (Dictionary<string, object>)meshes[Convert.ToInt32(n["mesh"])];
                foreach (Dictionary<string, object> prim in (IEnumerable)mesh["primitives"])
                {
                    var attr = (Dictionary<string, object>)prim["attributes"];
                    var p = new Part { Name = name };

                    // Mirrored on X.
                    var pos = floats(Convert.ToInt32(attr["POSITION"]));
                    // Each floats() call returns a new array, so transforming it in place leaves
                    // other readers of the same accessor unaffected.
                    for (int k = 0; k < pos.Length; k += 3)
                    {
                        var q = m.Transform(new Point3D(pos[k], pos[k + 1], pos[k + 2]));
                        pos[k]     = (float)-q.X;
                        pos[k + 1] = (float)q.Y;
                        pos[k + 2] = (float)q.Z;
                    }
                    p.Pos = pos;
                    p.Uv  = attr.ContainsKey("TEXCOORD_0") ? floats(Convert.ToInt32(attr["TEXCOORD_0"])) : null;
                    p.Col = attr.ContainsKey("COLOR_0")    ? colours(Convert.ToInt32(attr["COLOR_0"]))    : null;
                    // A primitive without indices takes its vertices in order, so 9 positions (27
                    // floats) give indices 0..8.
                    p.Tri = prim.ContainsKey("indices") ? indices(Convert.ToInt32(prim["indices"]))
                                                        : Enumerable.Range(0, pos.Length / 3).ToArray();

                    if (prim.ContainsKey("material"))
                    {
                        var mat = (Dictionary<string, object>)materials[Convert.ToInt32(prim["material"])];
                        object pbr;
                        if (mat.TryGetValue("pbrMetallicRoughness", out pbr) &&
                            ((Dictionary<string, object>)pbr).TryGetValue("baseColorTexture", out object tex))
                        {
                            int img = Convert.ToInt32(((Dictionary<string, object>)textures[
                                Convert.ToInt32(((Dictionary<string, object>)tex)["index"])])["source"]);
                            // Parts whose materials share an image get the very same array, so
                            // changing one Part's Png bytes changes them for all of those Parts.
                            if (!pngCache.TryGetValue(img, out byte[] bytes))
                                pngCache[img] = bytes = viewBytes(Convert.ToInt32(
                                    ((Dictionary<string, object>)images[img])["bufferView"]));
                            p.Png = bytes;
                        }
                    }
                    scene.Parts.Add(p);
                }
            }

            if (n.ContainsKey("children"))
                foreach (object c in (IEnumerable)n["children"])
                    walk(Convert.ToInt32(c), m, name == "MARKERS" ? "" : group == "" ? name : group);
        };

        // A file with no scenes still has its nodes, so when there is no
        // scene to walk from we walk as roots those that are no node's child.
        IList sc = List(json, "scenes");
        var children = new HashSet<int>(nodes.Cast<Dictionary<string, object>>().Where(x => x.ContainsKey("children"))
            .SelectMany(x => Enumerable.Cast<object>((IEnumerable)x["children"]).Select<object, int>(Convert.ToInt32)));
        // Only the first scene is walked. The set of children is used only when the file has no
        // scenes.
        IEnumerable roots = sc.Count > 0
            ? ((Dictionary<string, object>)sc[0])["nodes"] as IEnumerable
            : Enumerable.Cast<object>(Enumerable.Range(0, nodes.Count).Where(i => !children.Contains(i)));
        foreach (object i in roots)
            walk(Convert.ToInt32(i), Matrix3D.Identity, null);

        return scene;
    }

    /// <summary>
    /// A missing or non-list key yields an empty list, so a file without meshes or nodes still
    /// loads. Any index into such a list throws.
    /// </summary>
    static IList List(Dictionary<string, object> json, string key) =>
        json.TryGetValue(key, out object v) && v is IList l ? l : new ArrayList();

    static double[] Nums(object v) => Enumerable.Cast<object>((IEnumerable)v).Select<object, double>(Convert.ToDouble).ToArray();

    // --------------------------------------------------------------------
    // Maps a marker group's name to the kind of thing it places.

    public static string Kind(string group)
    {
        // The first match wins, so the order matters: "CROWD_LIGHT" is "crowd", and "LASERSPOT" is
        // "laser". The group must not be null.
        string g = group.ToUpperInvariant();
        if (g.Contains("CROWD"))   return "crowd";
        if (g.Contains("DESK"))    return "desk";
        if (g.StartsWith("DJPOSITION")) return "dj";
        if (g.Contains("DANCER"))  return "dancer";
        if (g.Contains("LASER"))   return "laser";
        if (g.Contains("LIGHT") || g.Contains("SPOT") || g.Contains("BEAM") || g.Contains("PANEL"))
                                   return "light";
        if (g.Contains("SCREEN"))  return "screen";
        return "other";
    }
}
