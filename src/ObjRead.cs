/*
 * Loads a Wavefront OBJ model and its MTL material libraries, then turns each group's faces into
 * interleaved vertex data for legacy OpenGL vertex and element buffers. LoadObjModel reads the
 * file line by line: it collects positions, texcoords and normals in model-wide lists and stores
 * faces as 1-based indices in the current ObjGroup. After reading, it resolves every index into
 * the shared VertexAttribute objects, optionally averages face normals and tangents per position,
 * binds each group to its material, and clears the lists. CreateVbo must come after loading,
 * because each group's DataArray is cached on first access. DrawVbo then draws every group as
 * triangles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL;

public static partial class ObjRead
{
    /// <summary>
    /// One material from an MTL file, starting from fixed default colours. The three ID properties
    /// are texture names that ObjGroup.CreateVBO fills in when the map files exist.
    /// </summary>
    [Serializable]
    public class ObjMaterialItem
    {
        public string Name { get; set; } = "";
        public float[] Emissive { get; set; } = new float[] { 0.25f, 0.25f, 0.25f };
        public float[] Ambient { get; set; } = new float[] { 0.2f, 0.2f, 0.2f };
        public float[] Diffuse { get; set; } = new float[] { 0.4f, 0.4f, 0.4f };
        public float[] Specular { get; set; } = new float[] { 0.774597f, 0.774597f, 0.774597f };
        public float Shiness { get; set; } = 0.4f;
        public string DiffuseMap { get; set; } = "";
        public string SpecularMap { get; set; } = "";
        public string BumpMap { get; set; } = "";

        public int DiffuseID { get; set; }
        public int SpecularID { get; set; }
        public int BumpID { get; set; }
    }

    //对应一个Material
    [Serializable]
    public class ObjMaterial
    {
        /// <summary>
        /// Name holds the mtllib file name, which groups match through their Mtllib value;
        /// currentItem is the item that Ka/Kd/Ks/Ke/map/Ns lines write into while parsing, so such
        /// lines need a preceding newmtl.
        /// </summary>
        public string Name { get; set; } = "";
        public List<ObjMaterialItem> Items { get; set; } = new List<ObjMaterialItem>();
        public ObjMaterialItem currentItem { get; set; } = null;
    }

    /// <summary>
    /// One face corner: the 1-based OBJ indices from the face token, plus the values LoadObjModel
    /// resolves from them. An index of 0 means the token had no such part, and -1 means the part
    /// did not parse as an integer; both count as absent in the &gt; 0 checks.
    /// </summary>
    [Serializable]
    public class VertexAttribute
    {
        public Vector3 Position { get; set; } = new Vector3();
        public Vector2 Texcoord { get; set; } = new Vector2();
        public Vector3 Normal { get; set; } = new Vector3();
        public Vector3 Tangent { get; set; } = new Vector3();

        public int PositionIndex { get; set; }
        public int TexcoordIndex { get; set; }
        public int NormalIndex { get; set; }
        /// <summary>
        /// Set by LoadObjModel to the number of face corners averaged into this vertex's computed
        /// normal or tangent; a non-zero value makes PointArray emit the normal even without a
        /// normal index.
        /// </summary>
        public int LinkFace { get; set; }

        public void SetValue(string line)
        {
            var spl = line.Split('/');
            // The slash count picks the token form: "7" is position only, "7/2" is
            // position/texcoord, and "7/2/4" or "7//4" is position/texcoord/normal with the
            // texcoord optional.
            switch (spl.Length - 1)
            {
                case 0:
                    PositionIndex = strToInt(spl[0]);
                    break;
                case 1:
                    PositionIndex = strToInt(spl[0]);
                    TexcoordIndex = strToInt(spl[1]);
                    break;
                case 2:
                    PositionIndex = strToInt(spl[0]);
                    NormalIndex = strToInt(spl[2]);
                    if (!(string.Equals(spl[1], "") || string.Equals(spl[1], null)))
                    {
                        TexcoordIndex = strToInt(spl[1]);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds one interleaved row in the order the InterleavedArrayFormat layouts expect:
        /// texcoord (2), tangent (4), normal (3), position (3). For example "1/2/3" gives 2+3+3 = 8
        /// floats, and with a tangent it gives 12.
        /// </summary>
        public List<float> PointArray
        {
            get
            {
                var group = new List<float>();
                if (TexcoordIndex > 0)
                {
                    // V is flipped because OBJ puts the texture origin at the bottom-left.
                    group.AddRange(new float[] { Texcoord.X, 1.0f - Texcoord.Y });
                }
                if (Tangent != Vector3.Zero)
                {
                    // The tangent fills the 4-float colour slot of T2fC4fN3fV3f, with w fixed at
                    // 1.
                    group.AddRange(new float[] { Tangent.X, Tangent.Y, Tangent.Z, 1.0f });
                }
                if ((NormalIndex > 0) || (LinkFace > 0))
                {
                    group.AddRange(new float[] { Normal.X, Normal.Y, Normal.Z });
                }
                if (PositionIndex > 0)
                {
                    group.AddRange(new float[] { Position.X, Position.Y, Position.Z });
                }
                return group;
            }
        }

        //解析 面里面的格式 一般有1/1/1 1/1 1 1等格式
        internal int strToInt(string str)
        {
            // Non-numeric and empty parts give -1, which every index check treats as missing.
            int V;
            bool isTrue = int.TryParse(str, out V);
            if (isTrue)
            {
                return V;
            }
            return -1;
        }
    }

    //Face面有3个或者4个项点 group组中可以有多第三面
    [Serializable]
    public class ObjFace
    {
        //只能是三角形或者四边形
        internal VertexAttribute[] vectexs = new VertexAttribute[0];

        /// <summary>
        /// Returns a new array holding the same VertexAttribute objects, so writes to its elements
        /// change the stored face. A quad 0,1,2,3 gets 0 and 2 appended, giving 0,1,2,3,0,2, which
        /// reads as triangles (0,1,2) and (3,0,2) with the same winding. Other vertex counts pass
        /// through unchanged.
        /// </summary>
        public VertexAttribute[] Vectexs
        {
            get
            {
                var currentVectexs = vectexs;
                int leng = currentVectexs.Length;
                var newVectexs = new VertexAttribute[leng];
                for (int i = 0; i < leng; i++)
                {
                    newVectexs[i] = currentVectexs[i];
                }
                VertexAttribute[] result = newVectexs;
                if (vectexs.Length == 4)
                {
                    var V = new VertexAttribute[] { vectexs[0], vectexs[2] };
                    result = newVectexs.Concat(V).ToArray();
                }
                return result;
            }
        }

        public Vector3 FaceNormal { get; set; } = Vector3.Zero;

        /// <summary>
        /// Expects the single-space-joined text that GetLineValue produces; each space-separated
        /// token becomes one VertexAttribute.
        /// </summary>
        public void AddVectex(string line)
        {
            var vts = line.TrimEnd(new char[] { ' ' }).Split(new char[] { ' ' });
            vectexs = vts.Select(p =>
            {
                var v = new VertexAttribute();
                v.SetValue(p);
                return v;
            }).ToArray();
        }

        /// <summary>
        /// Counts corners after quad expansion, so a quad reports 6.
        /// </summary>
        public int VertexCount
        {
            get { return Vectexs.Length; }
        }
    }

    /// <summary>
    /// One OBJ group: its faces, the flat triangle-ordered vertex list built from them, and the GL
    /// buffers and material used to draw it. Every group has one material, because a later usemtl
    /// in the same group overwrites Usemtl.
    /// </summary>
    [Serializable]
    public class ObjGroup
    {
        internal List<VertexAttribute> vectexs = new List<VertexAttribute>();
        /// <summary>
        /// Cache for DataArray; while it is empty, the next access rebuilds it.
        /// </summary>
        internal float[,] points = new float[0, 0];

        //一个OBJ模型中所包含的面信息
        public List<ObjFace> Faces { get; set; } = new List<ObjFace>();
        public string Mtllib { get; set; } = "";
        public string Usemtl { get; set; } = "";
        public string Name { get; set; } = "";
        public ObjMaterialItem Material { get; set; } = new ObjMaterialItem();
        //vbo for model
        internal int vbo = 0;
        public int VBO
        {
            get { return vbo; }
        }
        internal int ebo = 0;
        public int EBO
        {
            get { return ebo; }
        }

        public bool IsHaveMaterial { get; set; } = false;
        public string Path { get; set; } = "";

        /// <summary>
        /// Appends the face's expanded corners to vectexs as references, so the positions that
        /// LoadObjModel resolves later appear in DataArray.
        /// </summary>
        public void AddFace(string line)
        {
            var vectexsFace = new ObjFace();
            vectexsFace.AddVectex(line);
            Faces.Add(vectexsFace);
            vectexs.AddRange(vectexsFace.Vectexs);
        }

        /// <summary>
        /// Builds one row per triangle corner and caches the result. Its width comes from the first
        /// vertex's PointArray, so every vertex in the group needs the same attribute layout.
        /// Because of the cache, changes made to vertices after the first access do not show.
        /// </summary>
        public float[,] DataArray
        {
            get
            {
                if (points.Length < 1)
                {
                    int elemented = vectexs.Count;
                    if (elemented > 0)
                    {
                        int vectorLeng = vectexs[0].PointArray.Count;
                        if (vectorLeng > 0)
                        {
                            var newPoints = new float[elemented, vectorLeng];
                            for (int i = 0; i < elemented; i++)
                            {
                                for (int j = 0; j < vectorLeng; j++)
                                {
                                    newPoints[i, j] = vectexs[i].PointArray[j];
                                }
                            }
                            points = newPoints;
                        }
                    }
                }
                return points;
            }
        }

        /// <summary>
        /// Needs a current GL context. It uploads DataArray into an array buffer and sequential
        /// indices 0..n-1 into an element buffer, so no vertex is shared between triangles. For
        /// example, 2 quads give 12 rows and indices 0..11. Textures load only when the group
        /// matched a material.
        /// </summary>
        public void CreateVBO()
        {
            if (ElementLength > 0)
            {
                GL.GenBuffers(1, out vbo);
                GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
                GL.BufferData(BufferTarget.ArrayBuffer,
                                new IntPtr(sizeof(float) * ElementLength * VectorLength),
                                DataArray,
                                BufferUsageHint.StaticDraw);
                int[] datas = Enumerable.Range(0, ElementLength).ToArray();
                GL.GenBuffers(1, out ebo);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, ebo);
                // sizeof(float) and sizeof(int) are both 4 bytes, so this size matches the int
                // index array.
                GL.BufferData(BufferTarget.ElementArrayBuffer,
                                new IntPtr(sizeof(float) * ElementLength),
                                datas,
                                BufferUsageHint.StaticDraw);
            }
            if (IsHaveMaterial)
            {
                string diffuMapPath = System.IO.Path.Combine(Path, Material.DiffuseMap);
                string bumpMapPath = System.IO.Path.Combine(Path, Material.BumpMap);
                if (File.Exists(diffuMapPath))
                {
                    // The diffuse map goes to texture unit 0 and the bump map to unit 1; a map
                    // file that is not found is skipped and its ID stays 0.
                    GL.ActiveTexture(TextureUnit.Texture0);
                    Material.DiffuseID = Common.TexTure.Load(diffuMapPath);
                }
                if (File.Exists(bumpMapPath))
                {
                    GL.ActiveTexture(TextureUnit.Texture1);
                    Material.BumpID = Common.TexTure.Load(bumpMapPath);
                }
            }
        }

        /// <summary>
        /// Draws only after CreateVBO has produced non-zero buffer names. A stride of 0 tells
        /// OpenGL the rows are tightly packed in the layout InterFormat names.
        /// </summary>
        public void DrawVBO()
        {
            if ((VBO > 0) && (EBO > 0))
            {
                GL.BindBuffer(BufferTarget.ArrayBuffer, VBO);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, EBO);
                GL.InterleavedArrays(InterFormat, 0, IntPtr.Zero);
                GL.DrawElements(BeginMode.Triangles,
                                ElementLength,
                                DrawElementsType.UnsignedInt,
                                IntPtr.Zero);
            }
        }

        public int ElementLength
        {
            get { return DataArray.GetLength(0); }
        }

        public int VectorLength
        {
            get { return DataArray.GetLength(1); }
        }

        /// <summary>
        /// Maps row width to a layout: 3 is V3f, 5 is T2fV3f, 6 is N3fV3f, 12 is T2fC4fN3fV3f
        /// (tangent as colour). Any other width, including 8, falls to T2fN3fV3f.
        /// </summary>
        public InterleavedArrayFormat InterFormat
        {
            get
            {
                var format = InterleavedArrayFormat.T2fN3fV3f;
                if (VectorLength == 3)
                {
                    format = InterleavedArrayFormat.V3f;
                }
                if (VectorLength == 5)
                {
                    format = InterleavedArrayFormat.T2fV3f;
                }
                if (VectorLength == 6)
                {
                    format = InterleavedArrayFormat.N3fV3f;
                }
                if (VectorLength == 12)
                {
                    format = InterleavedArrayFormat.T2fC4fN3fV3f;
                }
                return format;
            }
        }
    }

    [Serializable]
    public partial class ObjModel : Common.ModelCommon
    {
        /// <summary>
        /// fileName also fixes Path, where the mtllib files and texture maps are looked up.
        /// groupName is the name of the most recent g line and starts as "Default" for faces that
        /// come before any g.
        /// </summary>
        internal string fileName = "";
        internal string groupName = "Default";

        //一个OBJ模型中可以有多个组信息
        internal List<ObjGroup> groups = new List<ObjGroup>();
        /// <summary>
        /// The group last returned by CurrentGroup; LoadObjModel reuses it for consecutive faces.
        /// </summary>
        internal ObjGroup group = null;

        internal string mtllib = "";

        /// <summary>
        /// Inputs for getLazyModelMatrix; m and inv keep its last product and inverse.
        /// </summary>
        internal Vector3 translation;
        internal Vector3 rotate;
        internal float rotateAngle;
        internal bool bFirstRotate;
        internal Matrix4 m;
        internal Matrix4 inv;

        /// <summary>
        /// Model-wide attribute pools that face indices point into; LoadObjModel empties them once
        /// the values are copied into the vertices.
        /// </summary>
        public List<Vector3> Positions { get; set; } = new List<Vector3>();
        public List<Vector3> Normals { get; set; } = new List<Vector3>();
        public List<Vector2> Texcoords { get; set; } = new List<Vector2>();
        public List<ObjMaterial> Materials { get; set; } = new List<ObjMaterial>();

        public ObjModel(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// The folder of the model file, where mtllib and texture paths are resolved.
        /// </summary>
        public string Path
        {
            get { return System.IO.Path.GetDirectoryName(fileName); }
        }

        public List<ObjGroup> Groups
        {
            get { return groups; }
        }

        internal void addGroup(ObjGroup objGroup)
        {
            groups.Add(objGroup);
        }

        /// <summary>
        /// Drops the keyword and rejoins the remaining values with single spaces, so "usemtl  red"
        /// gives "red".
        /// </summary>
        public string GetLineValue(string line)
        {
            return string.Join(" ", getLineValue(line));
        }

        //是否自动计算法线 objmax软件计算出来的法线有问题，显示不正确 
        public bool IsAutoNormal { get; set; } = false;

        /// <summary>
        /// Tokens that do not parse become NaN instead of throwing.
        /// </summary>
        public float[] GetLineFloatArray(string line)
        {
            var spl = getLineValue(line);
            return spl.Select(strToFloat).ToArray();
        }

        /// <summary>
        /// Finds the group named groupName, first creating it with the current mtllib if it is
        /// missing. A g name that returns later therefore adds faces to its first group, and a g
        /// with no faces or usemtl creates no group.
        /// </summary>
        public ObjGroup CurrentGroup
        {
            get
            {
                bool hasDefault = groups.Exists(p => string.Equals(p.Name, groupName));
                if (!hasDefault)
                {
                    var defaultGroup = new ObjGroup();
                    defaultGroup.Name = groupName;
                    defaultGroup.Mtllib = mtllib;
                    addGroup(defaultGroup);
                }

                group = groups.Find(p => string.Equals(p.Name, groupName));
                return group;
            }
        }

        /// <summary>
        /// Material files are read when their mtllib line appears, but index resolution waits until
        /// the whole file is read, because face lines may come before the v/vt/vn lines they point
        /// to. If bCreateVBO is set, buffers are created at the end, so a GL context must be
        /// current.
        /// </summary>
        public void LoadObjModel(bool bCreateVBO = false)
        {
            using var reader = new StreamReader(fileName);
            // True once the current group has a face, so later faces skip the CurrentGroup lookup;
            // a g line resets it so the next face looks up the new group.
            bool isfirstVertex = false;
            // Matches a keyword, including its trailing space, after leading spaces and tabs,
            // ignoring case, so "V 1 2 3" counts as a position.
            Func<string, string, bool> BeginWith = (suffix, s) =>
                s.TrimStart(new char[] { ' ', '\t' }).StartsWith(suffix, StringComparison.OrdinalIgnoreCase);

            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                if (BeginWith("mtllib ", line))
                {
                    // The library path is relative to the model's folder; each mtllib line adds
                    // its own ObjMaterial.
                    mtllib = GetLineValue(line);
                    var objmaterial = new ObjMaterial();
                    objmaterial.Name = mtllib;
                    using var materialReader = new StreamReader(System.IO.Path.Combine(Path, mtllib));
                    while (!materialReader.EndOfStream)
                    {
                        string materiralLine = materialReader.ReadLine();
                        if (BeginWith("newmtl ", materiralLine))
                        {
                            objmaterial.currentItem = new ObjMaterialItem();
                            objmaterial.currentItem.Name = GetLineValue(materiralLine);
                            objmaterial.Items.Add(objmaterial.currentItem);
                        }
                        else if (BeginWith("ka ", materiralLine)) objmaterial.currentItem.Ambient = GetLineFloatArray(materiralLine);
                        else if (BeginWith("kd ", materiralLine)) objmaterial.currentItem.Diffuse = GetLineFloatArray(materiralLine);
                        else if (BeginWith("ks ", materiralLine)) objmaterial.currentItem.Specular = GetLineFloatArray(materiralLine);
                        else if (BeginWith("ke ", materiralLine)) objmaterial.currentItem.Emissive = GetLineFloatArray(materiralLine);
                        else if (BeginWith("map_Kd ", materiralLine)) objmaterial.currentItem.DiffuseMap = GetLineValue(materiralLine);
                        else if (BeginWith("map_Ks ", materiralLine)) objmaterial.currentItem.SpecularMap = GetLineValue(materiralLine);
                        else if (BeginWith("map_bump ", materiralLine)) objmaterial.currentItem.BumpMap = GetLineValue(materiralLine);
                        else if (BeginWith("Ns ", materiralLine)) objmaterial.currentItem.Shiness = GetLineFloatArray(materiralLine)[0];
                    }

                    materialReader.Close();
                    Materials.Add(objmaterial);
                }
                else if (BeginWith("usemtl ", line))
                {
                    // Creates the current group if needed, so a usemtl before any face still
                    // attaches to the right group.
                    CurrentGroup.Usemtl = GetLineValue(line);
                }
                else if (BeginWith("g ", line))
                {
                    groupName = GetLineValue(line);
                    isfirstVertex = false;
                }
                else if (BeginWith("vn ", line))
                {
                    var normalStr = GetLineFloatArray(line);
                    Normals.Add(new Vector3(normalStr[0], normalStr[1], normalStr[2]));
                }
                else if (BeginWith("vt ", line))
                {
                    var textStr = GetLineFloatArray(line);
                    Texcoords.Add(new Vector2(textStr[0], textStr[1]));
                }
                else if (BeginWith("v ", line))
                {
                    var vectorStr = GetLineFloatArray(line);
                    Positions.Add(new Vector3(vectorStr[0], vectorStr[1], vectorStr[2]));
                }
                else if (BeginWith("f ", line))
                {
                    if (isfirstVertex)
                    {
                        group.AddFace(GetLineValue(line));
                    }
                    else
                    {
                        CurrentGroup.AddFace(GetLineValue(line));
                    }
                    isfirstVertex = true;
                }
                else
                {
                    // Lines with no handled keyword, such as comments, o, s or blank lines, are
                    // only echoed to the console.
                    Console.WriteLine("---------" + line);
                }
            }

            reader.Close();

            // Per-position accumulators of (corner count, summed vector), indexed by PositionIndex
            // - 1. They are shared across all groups, so a position used by several groups
            // averages over all of them.
            var pIndN = new Tuple<float, Vector3>[Positions.Count];
            var pIndT = new Tuple<float, Vector3>[Positions.Count];
            for (int i = 0; i < Positions.Count; i++)
            {
                pIndN[i] = new Tuple<float, Vector3>(0.0f, Vector3.Zero);
                pIndT[i] = new Tuple<float, Vector3>(0.0f, Vector3.Zero);
            }

            foreach (var p in groups)
            {
                foreach (var obj in p.Faces)
                {
                    // Vector values are copied out of the pools into the shared corner objects,
                    // which also updates the group vertex lists built by AddFace.
                    foreach (var vect in obj.Vectexs)
                    {
                        if (vect.PositionIndex > 0)
                        {
                            vect.Position = Positions[vect.PositionIndex - 1];
                        }
                        if (vect.TexcoordIndex > 0)
                        {
                            vect.Texcoord = Texcoords[vect.TexcoordIndex - 1];
                        }
                        if (vect.NormalIndex > 0)
                        {
                            vect.Normal = Normals[vect.NormalIndex - 1];
                        }
                    }
                    // Runs only when IsAutoNormal is set and the file has no vn lines. It needs
                    // every corner to have a valid position index.
                    if (IsAutoNormal && Normals.Count < 1)
                    {
                        var v1 = Vector3.Subtract(obj.Vectexs[1].Position, obj.Vectexs[0].Position);
                        var v2 = Vector3.Subtract(obj.Vectexs[2].Position, obj.Vectexs[1].Position);
                        // This cross product is not normalized, so larger faces weigh more in the
                        // average. For a quad, corners 0 and 2 appear twice in Vectexs and are
                        // added twice.
                        var faceNormal = Vector3.Cross(v1, v2);
                        foreach (var v in obj.Vectexs)
                        {
                            var vertex = pIndN[v.PositionIndex - 1];
                            float vertex_number = vertex.Item1;
                            Vector3 vertex_normal = vertex.Item2;
                            var newN = vertex_normal + faceNormal;
                            pIndN[v.PositionIndex - 1] = new Tuple<float, Vector3>(vertex_number + 1.0f, newN);
                        }
                    }
                }
                // A group uses a material only when both its library name and its usemtl name
                // match; otherwise it keeps the default item, whose BumpMap is empty.
                var objmaterial = Materials.Find(obj => string.Equals(obj.Name, p.Mtllib));

                if (objmaterial != null)
                {
                    var item = objmaterial.Items.Find(obj => string.Equals(obj.Name, p.Usemtl));
                    if (item != null)
                    {
                        p.Material = item;
                        p.Path = Path;
                        p.IsHaveMaterial = true;
                    }
                }

                // Tangents are computed only for groups with a bump map, from the first three
                // corners of each face; for a quad that is its first triangle.
                if (!string.Equals(p.Material.BumpMap, ""))
                {
                    foreach (var obj in p.Faces)
                    {
                        var v0 = obj.Vectexs[1].Position - obj.Vectexs[0].Position;
                        var v1 = obj.Vectexs[2].Position - obj.Vectexs[0].Position;

                        var p0 = obj.Vectexs[1].Texcoord - obj.Vectexs[0].Texcoord;
                        var p1 = obj.Vectexs[2].Texcoord - obj.Vectexs[0].Texcoord;

                        // Solves for the direction in which U grows across the triangle. Example:
                        // positions (0,0,0),(2,0,0),(0,2,0) with UVs (0,0),(1,0),(0,1) give
                        // p0=(1,0), p1=(0,1), a denominator of 1 and a tangent of (2,0,0), which
                        // normalizes to (1,0,0). When the UV deltas are parallel, the denominator
                        // is 0 and the float division gives infinite or NaN values.
                        var dTdups = (p1.Y * v0 - p0.Y * v1) / (p0.X * p1.Y - p0.Y * p1.X);
                        foreach (var v in obj.Vectexs)
                        {
                            var vertex = pIndT[v.PositionIndex - 1];
                            float vertex_number = vertex.Item1;
                            Vector3 vertex_normal = vertex.Item2;
                            var T = vertex_normal + dTdups;
                            pIndT[v.PositionIndex - 1] = new Tuple<float, Vector3>(vertex_number + 1.0f, T);
                        }
                    }
                }
            }

            // Second pass: every corner takes the averaged normal and tangent of its position.
            // This pass is separate because a position's sum is complete only after every face in
            // every group has been added.
            foreach (var p in groups)
            {
                if (IsAutoNormal && Normals.Count < 1)
                {
                    foreach (var obj in p.Faces)
                    {
                        foreach (var v in obj.Vectexs)
                        {
                            var entry = pIndN[v.PositionIndex - 1];
                            float number = entry.Item1;
                            Vector3 normal = entry.Item2;
                            // LinkFace records how many corners were averaged and makes PointArray
                            // emit this computed normal.
                            v.Normal = Vector3.Normalize(normal / number);
                            v.LinkFace = (int)number;
                        }
                    }
                }
                if (!string.Equals(p.Material.BumpMap, ""))
                {
                    foreach (var obj in p.Faces)
                    {
                        foreach (var v in obj.Vectexs)
                        {
                            var entry = pIndT[v.PositionIndex - 1];
                            float number = entry.Item1;
                            Vector3 normal = entry.Item2;
                            v.Tangent = Vector3.Normalize(normal / number);
                            v.LinkFace = (int)number;
                        }
                    }
                }
            }

            // The vertices now hold their own copies of these struct values, so the pools are no
            // longer needed.
            Positions.Clear();
            Normals.Clear();
            Texcoords.Clear();
            if (bCreateVBO)
            {
                CreateVbo();
            }
        }

        public void CreateVbo()
        {
            foreach (var p in Groups)
            {
                p.CreateVBO();
            }
        }

        public void DrawVbo()
        {
            foreach (var p in Groups)
            {
                p.DrawVBO();
            }
        }

        /// <summary>
        /// Splits on single spaces, drops the first token (the keyword) and discards empty tokens
        /// left by repeated spaces. For example "v 1.0  2.0 3.0" gives ["1.0","2.0","3.0"].
        /// </summary>
        internal string[] getLineValue(string line)
        {
            var spl = line.Split(' ');
            int leng = spl.Length - 1;

            if (spl.Length > 1)
            {
                var values = new string[leng];
                Array.Copy(spl, 1, values, 0, leng);
                Predicate<string> nonEmpty = token => (!string.Equals(token, null)) && (!string.Equals(token, " ")) && (!string.Equals(token, ""));
                return Array.FindAll(values, nonEmpty);
            }
            // A line without a space is returned whole, as a single value.
            return new string[] { line };
        }

        /// <summary>
        /// Parses with the invariant culture so "0.5" reads the same under every system locale;
        /// failures give NaN.
        /// </summary>
        internal float strToFloat(string str)
        {
            float value;
            bool isTrue = float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            if (isTrue)
            {
                return value;
            }
            return float.NaN;
        }

        /// <summary>
        /// Rebuilds the model matrix from translation and an axis-angle rotation each time it is
        /// called, and stores both the matrix and its inverse.
        /// </summary>
        internal Tuple<Matrix4, Matrix4> getLazyModelMatrix()
        {
            var translateMatrix = Matrix4.CreateTranslation(translation);
            Matrix4 rotateMatrix;
            // A zero axis gives the identity, so no rotation is built around a zero-length axis.
            if (rotate == Vector3.Zero)
            {
                rotateMatrix = Matrix4.Identity;
            }
            else
            {
                rotateMatrix = Matrix4.CreateFromAxisAngle(rotate, rotateAngle);
            }
            // OpenTK multiplies row vectors from the left, so translate × rotate moves a point by
            // the translation before rotating it, and the else branch rotates first.
            if (bFirstRotate)
            {
                m = Matrix4.Mult(translateMatrix, rotateMatrix);
            }
            else
            {
                m = Matrix4.Mult(rotateMatrix, translateMatrix);
            }

            //逆矩阵计算非常消耗性能
            inv = Matrix4.Invert(m);

            // Returns the same pair that it stored in m and inv.
            return new Tuple<Matrix4, Matrix4>(m, inv);
        }
    }
}
