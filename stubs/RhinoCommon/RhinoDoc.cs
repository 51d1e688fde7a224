// Stand-in of Rhino: an in-memory document (mesh objects with their vertices, selection, render
// materials, groups, one default layer, undo records) and its ASCII FBX import.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public ObjectTable Objects { get; } = new ObjectTable();
        public GroupTable Groups { get; } = new GroupTable();
        public List<Layer> Layers { get; } = new List<Layer> { new Layer() };
        public RenderMaterialTable RenderMaterials { get; } = new RenderMaterialTable();
        public ViewTable Views { get; } = new ViewTable();
        internal readonly List<string> UndoRecords = new List<string>();
        private uint _openUndo;

        /// <summary>
        /// Only the description is stored, and nothing becomes undoable in this stub, unlike Rhino,
        /// where changes made between Begin and End can be undone.
        /// </summary>
        public uint BeginUndoRecord(string description)
        {
            UndoRecords.Add(description);
            return _openUndo = (uint)UndoRecords.Count;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            bool open = _openUndo == undoRecordSerialNumber;
            _openUndo = 0;
            return open;
        }

        /// <summary>
        /// Reads an ASCII FBX file: one mesh object per Model with the vertices of its Geometry, and
        /// a render material per Material, assigned to the models through the Connections section.
        /// </summary>
        public bool Import(string filePath)
        {
            string text;
            try { text = File.ReadAllText(filePath); }
            catch (Exception) { return false; }
            // Only ASCII FBX text with both markers is accepted in this stub, unlike Rhino, which
            // also imports binary FBX and its other supported formats.
            if (!text.Contains("FBXHeaderExtension") || !text.Contains("Objects:"))
                return false;

            var links = Regex.Matches(text, "C:\\s*\"OO\"\\s*,\\s*(-?\\d+)\\s*,\\s*(-?\\d+)").Cast<Match>()
                .Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value }).ToList();
            var decls = Regex.Matches(text, "^\\s*(Geometry|Model|Material):\\s*(-?\\d+)\\s*,\\s*\"(?:\\w+::)?([^\"]*)\"", RegexOptions.Multiline).Cast<Match>().ToList();

            var vertices = new Dictionary<string, List<Point3d>>();
            var materials = new Dictionary<string, RenderMaterial>();
            for (int i = 0; i < decls.Count; i++)
            {
                string kind = decls[i].Groups[1].Value, id = decls[i].Groups[2].Value;
                int end = i + 1 < decls.Count ? decls[i + 1].Index : text.Length;
                if (kind == "Geometry")
                {
                    Match v = new Regex("Vertices:\\s*\\*\\d+\\s*\\{\\s*a:([^}]*)\\}").Match(text, decls[i].Index, end - decls[i].Index);
                    double[] n = v.Success ? v.Groups[1].Value.Split(new[] { ',', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray() : new double[0];
                    vertices[id] = Enumerable.Range(0, n.Length / 3).Select(k => new Point3d(n[3 * k], n[3 * k + 1], n[3 * k + 2])).ToList();
                }
                else if (kind == "Material")
                {
                    var rm = RenderMaterial.FromMaterial(new Material { Name = decls[i].Groups[3].Value }, this);
                    RenderMaterials.Add(rm);
                    materials[id] = rm;
                }
            }

            int added = 0;
            foreach (Match model in decls.Where(d => d.Groups[1].Value == "Model"))
            {
                string id = model.Groups[2].Value;
                var children = links.Where(l => l[1] == id).Select(l => l[0]).ToList();
                var obj = new RhinoObject { Name = model.Groups[3].Value };
                obj.Vertices.AddRange(children.Where(vertices.ContainsKey).SelectMany(c => vertices[c]));
                obj.RenderMaterial = children.Where(materials.ContainsKey).Select(c => materials[c]).FirstOrDefault();
                Objects.Add(obj);
                added++;
            }
            return added > 0;
        }

        /// <summary>What the host's List command prints.</summary>
        internal string Describe()
        {
            var sb = new StringBuilder();
            foreach (RhinoObject obj in Objects.All)
            {
                sb.AppendLine("Object " + obj.Id + " " + obj.ObjectType + " \"" + obj.Name + "\" material=" + (obj.RenderMaterial == null ? "-" : obj.RenderMaterial.Name)
                    + (obj.Vertices.Count == 0 ? "" : " bounds=" + Bound(obj, Math.Min) + ".." + Bound(obj, Math.Max)) + (obj.IsSelected ? " selected" : ""));
            }
            foreach (RenderMaterial rm in RenderMaterials)
            {
                sb.AppendLine("Material \"" + rm.Name + "\" " + rm.Id);
                PhysicallyBasedMaterial pbr = rm.Material.PhysicallyBased;
                if (pbr == null)
                    continue;
                sb.AppendLine("  base=" + pbr.BaseColor + " metallic=" + pbr.Metallic + " roughness=" + pbr.Roughness + " emission=" + pbr.Emission
                    + " clearcoat=" + pbr.Clearcoat + " alphaFromBaseColor=" + pbr.UseBaseColorTextureAlphaForObjectAlphaTransparencyTexture);
                foreach (var slot in pbr.Textures)
                    sb.AppendLine("  " + slot.Key + ": " + slot.Value.FileName + (slot.Value.TreatAsLinear ? " (linear)" : ""));
            }
            foreach (var group in Groups.All)
                sb.AppendLine("Group \"" + group.Key + "\": " + string.Join(", ", group.Value));
            return sb.Length == 0 ? "Empty document" : sb.ToString().TrimEnd();
        }

        private static string Bound(RhinoObject obj, Func<double, double, double> pick)
        {
            Point3d p = obj.Vertices.Aggregate((a, b) => new Point3d(pick(a.X, b.X), pick(a.Y, b.Y), pick(a.Z, b.Z)));
            return "(" + string.Join(",", new[] { p.X, p.Y, p.Z }.Select(d => Math.Round(d, 3).ToString(CultureInfo.InvariantCulture))) + ")";
        }
    }

    public class ViewTable
    {
        /// <summary>The stand-in draws nothing.</summary>
        public void Redraw() { }
    }
}

namespace Rhino.DocObjects
{
    public enum ObjectType { Mesh, Light, Annotation }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; }
        public bool LockedObjects { get; set; }
        public bool HiddenObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool DeletedObjects { get; set; }
    }

    public class RhinoObject
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        /// <summary>
        /// Always Mesh in this stub, unlike RhinoCommon, which reports each object's actual type.
        /// </summary>
        public ObjectType ObjectType { get { return ObjectType.Mesh; } }
        internal string Name;
        internal readonly List<Point3d> Vertices = new List<Point3d>();
        internal RenderMaterial RenderMaterial;
        internal bool IsSelected;

        public RenderMaterial GetRenderMaterial(bool frontMaterial) { return RenderMaterial; }
        public Material GetMaterial(bool frontMaterial) { return RenderMaterial == null ? null : RenderMaterial.Material; }
    }

    public class Layer
    {
        public RenderMaterial RenderMaterial { get; set; }
    }

    public enum TextureType { Bump, PBR_BaseColor, PBR_Metallic, PBR_Specular, PBR_Roughness, PBR_Clearcoat, PBR_ClearcoatRoughness, PBR_OpacityIor, PBR_Emission, PBR_AmbientOcclusion, PBR_Displacement, PBR_Alpha }

    public class Texture
    {
        public string FileName { get; set; }
        public bool Enabled { get; set; }
        public TextureType TextureType { get; set; }
        public bool TreatAsLinear { get; set; }
    }

    public class Material
    {
        public string Name { get; set; }
        public PhysicallyBasedMaterial PhysicallyBased { get; private set; }

        public void ToPhysicallyBased()
        {
            if (PhysicallyBased == null)
                PhysicallyBased = new PhysicallyBasedMaterial();
        }
    }

    public class PhysicallyBasedMaterial
    {
        internal readonly SortedDictionary<TextureType, Texture> Textures = new SortedDictionary<TextureType, Texture>();

        public Rhino.Display.Color4f BaseColor { get; set; }
        public double Metallic { get; set; }
        public double Roughness { get; set; }
        public Rhino.Display.Color4f Emission { get; set; }
        public double Clearcoat { get; set; }
        public bool UseBaseColorTextureAlphaForObjectAlphaTransparencyTexture { get; set; }

        /// <summary>Accepts a texture that names a file.</summary>
        public bool SetTexture(Texture texture, TextureType which)
        {
            if (texture == null || string.IsNullOrEmpty(texture.FileName))
                return false;
            Textures[which] = texture;
            return true;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable
    {
        internal readonly List<RhinoObject> All = new List<RhinoObject>();

        internal void Add(RhinoObject obj) { All.Add(obj); }

        /// <summary>
        /// Ignores the settings and returns every object in this stub, unlike RhinoCommon, which
        /// filters by them, for example leaving out hidden, locked or deleted objects as the
        /// settings ask.
        /// </summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) { return All.ToList(); }
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) { return All.Where(o => o.IsSelected).ToList(); }
        public RhinoObject Find(Guid objectId) { return All.FirstOrDefault(o => o.Id == objectId); }

        public bool ModifyRenderMaterial(RhinoObject obj, RenderMaterial material)
        {
            if (!All.Contains(obj))
                return false;
            obj.RenderMaterial = material;
            return true;
        }

        public int UnselectAll()
        {
            int count = All.Count(o => o.IsSelected);
            All.ForEach(o => o.IsSelected = false);
            return count;
        }

        public int Select(IEnumerable<Guid> objectIds)
        {
            var found = objectIds.Select(Find).Where(o => o != null).ToList();
            found.ForEach(o => o.IsSelected = true);
            return found.Count;
        }

        /// <summary>Adds a transformed copy under a new id, replacing the original when deleteOriginal is set.</summary>
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            int index = All.IndexOf(obj);
            if (index < 0)
                return Guid.Empty;
            var copy = new RhinoObject { Name = obj.Name, RenderMaterial = obj.RenderMaterial, IsSelected = obj.IsSelected };
            copy.Vertices.AddRange(obj.Vertices.Select(xform.Apply));
            if (deleteOriginal)
                All[index] = copy;
            else
                All.Add(copy);
            return copy.Id;
        }
    }

    public class GroupTable
    {
        internal readonly List<KeyValuePair<string, List<Guid>>> All = new List<KeyValuePair<string, List<Guid>>>();

        public int Add(string groupName, IEnumerable<Guid> objectIds)
        {
            All.Add(new KeyValuePair<string, List<Guid>>(groupName, objectIds.ToList()));
            return All.Count - 1;
        }
    }
}

namespace Rhino.Render
{
    public class RenderMaterial
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        internal Material Material;

        public static RenderMaterial FromMaterial(Material material, RhinoDoc doc)
        {
            return material == null ? null : new RenderMaterial { Material = material, Name = material.Name };
        }
    }

    public class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        private readonly List<RenderMaterial> _all = new List<RenderMaterial>();

        public bool Add(RenderMaterial material)
        {
            if (_all.Contains(material))
                return false;
            _all.Add(material);
            return true;
        }

        public bool Remove(RenderMaterial material) { return _all.Remove(material); }

        public IEnumerator<RenderMaterial> GetEnumerator() { return _all.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Rhino.Display
{
    public struct Color4f
    {
        private readonly float[] _rgba;

        public Color4f(float red, float green, float blue, float alpha) { _rgba = new[] { red, green, blue, alpha }; }

        public override string ToString() { return string.Join(",", (_rgba ?? new float[4]).Select(f => f.ToString(CultureInfo.InvariantCulture))); }
    }
}

namespace Rhino.Geometry
{
    public struct Point3d
    {
        internal Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Point3d Origin { get { return new Point3d(0, 0, 0); } }
        internal double X { get; }
        internal double Y { get; }
        internal double Z { get; }
    }

    public struct Vector3d
    {
        internal Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3d XAxis { get { return new Vector3d(1, 0, 0); } }
        internal double X { get; }
        internal double Y { get; }
        internal double Z { get; }
    }

    /// <summary>A rotation about an axis through a centre point.</summary>
    public struct Transform
    {
        private double[] _m;
        private Point3d _center;

        /// <summary>Rodrigues' rotation of angleRadians about the unit axis through center.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            double len = Math.Sqrt(rotationAxis.X * rotationAxis.X + rotationAxis.Y * rotationAxis.Y + rotationAxis.Z * rotationAxis.Z);
            double x = rotationAxis.X / len, y = rotationAxis.Y / len, z = rotationAxis.Z / len;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            return new Transform
            {
                _center = rotationCenter,
                _m = new[] { t * x * x + c, t * x * y - s * z, t * x * z + s * y,
                             t * x * y + s * z, t * y * y + c, t * y * z - s * x,
                             t * x * z - s * y, t * y * z + s * x, t * z * z + c },
            };
        }

        internal Point3d Apply(Point3d p)
        {
            double x = p.X - _center.X, y = p.Y - _center.Y, z = p.Z - _center.Z;
            return new Point3d(_center.X + _m[0] * x + _m[1] * y + _m[2] * z,
                               _center.Y + _m[3] * x + _m[4] * y + _m[5] * z,
                               _center.Z + _m[6] * x + _m[7] * y + _m[8] * z);
        }
    }
}
