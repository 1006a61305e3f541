/*
 * Provides fixed-function OpenGL helpers through OpenTK: matrix-to-array conversion, a per-vertex
 * struct, shapes, a camera, texture loading, lights, a Cg shader wrapper and a model matrix. The
 * shapes share one pattern through Shape's buffer names and IsCreate flag: Draw calls Init when
 * IsCreate is false, Init builds the vertex and index data, uploads both buffers and sets
 * IsCreate, and Draw then binds the buffers, declares the interleaved layout and issues
 * DrawElements. UICamera reads the keyboard and mouse once per frame and moves or turns the Camera
 * it owns, whose Eye and Target feed the view. Every GL call here needs a current GL context, so
 * Init and Load can only run once the window's context exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.FSharp.Core;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;

public static partial class Common
{
    /// <summary>
    /// Returns the sixteen elements column by column: the first four are M11, M21, M31, M41, which
    /// is the matrix's first column.
    /// </summary>
    public static float[] MatrixToArray(Matrix4 m)
    {
        return new float[]
        {
            m.M11, m.M21, m.M31, m.M41,
            m.M12, m.M22, m.M32, m.M42,
            m.M13, m.M23, m.M33, m.M43,
            m.M14, m.M24, m.M34, m.M44,
        };
    }

    /// <summary>
    /// Returns the sixteen elements row by row, M11 to M14 first, in the same order the fields are
    /// laid out in the matrix.
    /// </summary>
    public static float[] MatrixToArray1(Matrix4 m)
    {
        return new float[]
        {
            m.M11, m.M12, m.M13, m.M14,
            m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34,
            m.M41, m.M42, m.M43, m.M44,
        };
    }

    /// <summary>
    /// Treats v as a point with w = 1 and dots it with each column, which is a row vector times the
    /// matrix, as OpenTK's convention has it. For example, with CreateTranslation(1, 2, 3) the
    /// fourth row is (1, 2, 3, 1), so the origin maps to (1, 2, 3). Only x, y and z are returned.
    /// </summary>
    public static float[] VectorMulMatrix(Matrix4 m, Vector3 v)
    {
        Vector4 vv4 = new Vector4(v, 1.0f);
        float x = Vector4.Dot(vv4, m.Column0);
        float y = Vector4.Dot(vv4, m.Column1);
        float z = Vector4.Dot(vv4, m.Column2);
        float w = Vector4.Dot(vv4, m.Column3);
        return new float[] { x, y, z };
    }

    /// <summary>
    /// 矩阵与数组相乘
    /// </summary>
    /// <param name="m">The matrix</param>
    /// <param name="v">The array [x y z]</param>
    /// <returns>返回数组</returns>
    public static float[] ArrayMulMatrix(Matrix4 m, float[] v)
    {
        // Same calculation as VectorMulMatrix on a plain array. It reads only v[0] to v[2], so v
        // must hold at least three elements, and any further elements are ignored.
        Vector4 vv4 = new Vector4(v[0], v[1], v[2], 1.0f);
        float x = Vector4.Dot(vv4, m.Column0);
        float y = Vector4.Dot(vv4, m.Column1);
        float z = Vector4.Dot(vv4, m.Column2);
        float w = Vector4.Dot(vv4, m.Column3);
        return new float[] { x, y, z };
    }

    /// <summary>
    /// Fields are declared as TexCoord (2 floats), Normal (3) and Position (3), which is 32 bytes
    /// per vertex. Sphere uploads arrays of this struct and draws them as T2fN3fV3f with stride 0,
    /// so reordering or adding fields would break the sphere's rendering.
    /// </summary>
    public struct T2N3V3 : IEquatable<T2N3V3>, IStructuralEquatable
    {
        public Vector2 TexCoord;
        public Vector3 Normal;
        public Vector3 Position;

        /// <summary>
        /// Mixes the three field hashes in the order Position, Normal, TexCoord, shifting the
        /// running value each time. Equals compares all the same fields, so equal values always get
        /// equal hashes.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            int acc = 0;
            acc =
                -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<Vector3>(comp, Position) + ((acc << 6) + (acc >> 2)));
            acc =
                -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<Vector3>(comp, Normal) + ((acc << 6) + (acc >> 2)));
            acc =
                -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<Vector2>(comp, TexCoord) + ((acc << 6) + (acc >> 2)));
            return acc;
        }

        public override int GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Anything that is not a boxed T2N3V3, including null, is unequal. Otherwise the fields
        /// are compared with the supplied comparer and the check stops at the first difference.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (obj is T2N3V3)
            {
                T2N3V3 tp = (T2N3V3)obj;
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<Vector2>(comp, TexCoord, tp.TexCoord)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<Vector3>(comp, Normal, tp.Normal)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<Vector3>(comp, Position, tp.Position);
            }
            return false;
        }

        public T2N3V3(Vector2 v, Vector3 n, Vector3 p)
        {
            TexCoord = v;
            Normal = n;
            Position = p;
        }

        /// <summary>
        /// Compares TexCoord, then Normal, then Position, and stops at the first field that
        /// differs.
        /// </summary>
        public bool Equals(T2N3V3 obj)
        {
            return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<Vector2>(TexCoord, obj.TexCoord)
                && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<Vector3>(Normal, obj.Normal)
                && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<Vector3>(Position, obj.Position);
        }

        public override bool Equals(object obj)
        {
            if (obj is T2N3V3)
            {
                return Equals((T2N3V3)obj);
            }
            return false;
        }
    }

    /// <summary>
    /// The base for the drawable shapes. vi and ei hold the GL names of the vertex and index
    /// buffers, and bCreate records whether Init has uploaded them. count is what Sphere passes to
    /// DrawElements as its count of indices, three per triangle.
    /// </summary>
    public abstract class Shape
    {
        internal bool bCreate;
        internal int vi;
        internal int ei;
        internal int count;

        public int vboID { get { return vi; } set { vi = value; } }
        public int eboID { get { return ei; } set { ei = value; } }
        public int TriangelCount { get { return count; } set { count = value; } }
        public bool IsCreate { get { return bCreate; } set { bCreate = value; } }
        public FSharpFunc<Unit, Unit> InitQ
        {
            // Each read builds a new F# function that ignores its argument and returns null, which
            // is how F# represents the unit value.
            get { return FSharpFunc<Unit, Unit>.FromConverter(unitVar => null); }
        }
        public abstract void Draw();
        public abstract void Init();
    }

    public partial class Sphere : Shape
    {
        /// <summary>
        /// rad is the radius applied to every vertex, and lev is the number of subdivision passes.
        /// </summary>
        internal float rad;
        internal int lev;

        public Sphere(float R = 0.5f, int Lev = 2)
        {
            rad = R;
            lev = Lev;
        }

        /// <summary>
        /// On the first call this runs Init. The T2fN3fV3f layout with stride 0 reads tightly
        /// packed 32-byte T2N3V3 records, starting at offset 0 of the bound buffer.
        /// </summary>
        public override void Draw()
        {
            if (!this.IsCreate) this.Init();
            GL.BindBuffer(BufferTarget.ArrayBuffer, this.vboID);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, this.eboID);
            GL.InterleavedArrays(InterleavedArrayFormat.T2fN3fV3f, 0, IntPtr.Zero);
            GL.DrawElements(BeginMode.Triangles, this.TriangelCount, DrawElementsType.UnsignedInt, IntPtr.Zero);
        }

        /// <summary>
        /// Starts from an octahedron: six points on the axes at distance rad, each with its unit
        /// axis as normal and a zero texture coordinate, and eight triangles over them. With the
        /// default lev of 2, Sub turns 8 triangles into 32 and then 128, leaving 768 vertices and
        /// 384 indices.
        /// </summary>
        public override void Init()
        {
            int scale = 6;
            T2N3V3[] v8 = new T2N3V3[scale];
            v8[0] = new T2N3V3(new Vector2(0.0f, 0.0f), Vector3.UnitX, Vector3.UnitX * rad);
            v8[1] = new T2N3V3(new Vector2(0.0f, 0.0f), Vector3.UnitY, Vector3.UnitY * rad);
            v8[2] = new T2N3V3(new Vector2(0.0f, 0.0f), Vector3.UnitZ, Vector3.UnitZ * rad);
            v8[3] = new T2N3V3(new Vector2(0.0f, 0.0f), -Vector3.UnitX, -Vector3.UnitX * rad);
            v8[4] = new T2N3V3(new Vector2(0.0f, 0.0f), -Vector3.UnitY, -Vector3.UnitY * rad);
            v8[5] = new T2N3V3(new Vector2(0.0f, 0.0f), -Vector3.UnitZ, -Vector3.UnitZ * rad);
            int[] inArray = new int[] { 1, 2, 0,
                                        0, 2, 4,
                                        0, 4, 5,
                                        5, 1, 0,
                                        1, 3, 2,
                                        4, 2, 3,
                                        4, 3, 5,
                                        1, 5, 3 };
            // With lev 0, Sub returns the octahedron unchanged: 6 vertices and 24 indices.
            Tuple<T2N3V3[], int[]> subdivided = Sub(v8, inArray);
            v8 = subdivided.Item1;
            int[] indexs = subdivided.Item2;
            int vboId = 0, eboId = 0;
            GL.GenBuffers(1, out vboId);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vboId);
            // Each vertex is 8 floats, which must match the size of T2N3V3 and the T2fN3fV3f
            // layout used in Draw.
            GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(sizeof(float) * 8 * v8.Length), v8, BufferUsageHint.StaticDraw);

            GL.GenBuffers(1, out eboId);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, eboId);
            GL.BufferData(BufferTarget.ElementArrayBuffer, new IntPtr(sizeof(int) * indexs.Length), indexs, BufferUsageHint.StaticDraw);
            vboID = vboId;
            eboID = eboId;
            // This is the number of indices, not triangles, because DrawElements takes an index
            // count.
            TriangelCount = indexs.Length;
            IsCreate = true;
        }

        /// <summary>
        /// The straight midpoint lies inside the sphere, so it is normalized and scaled back out to
        /// rad. The normalized midpoint also serves as the outward normal. For example, with rad
        /// 0.5, the points (0.5, 0, 0) and (0, 0.5, 0) have midpoint (0.25, 0.25, 0), which becomes
        /// a normal of (0.7071, 0.7071, 0) and a position of (0.3536, 0.3536, 0).
        /// </summary>
        public T2N3V3 GetMidValue(T2N3V3 first, T2N3V3 second)
        {
            Vector3 v3Mid = Vector3.Lerp(first.Position, second.Position, 0.5f);
            Vector3 v3r = Vector3.Normalize(v3Mid);
            Vector3 v3 = v3r * rad;
            Vector2 v2Mid = Vector2.Lerp(first.TexCoord, second.TexCoord, 0.5f);
            // The zero check keeps the all-zero texture coordinates of the octahedron at zero,
            // because normalizing a zero vector would divide by a zero length.
            Vector2 v2 = v2Mid == Vector2.Zero ? v2Mid : Vector2.Normalize(v2Mid);
            return new T2N3V3(v2, v3r, v3);
        }

        /// <summary>
        /// Returns six vertices and four triangles. The corners v1, v2 and v3 go to slots 0, 3 and
        /// 5, and the midpoints v1–v2, v3–v1 and v2–v3 go to slots 1, 2 and 4. The triangles are
        /// the three corner pieces plus the centre piece, and each keeps the winding order of v1,
        /// v2, v3, so front faces stay on the same side.
        /// </summary>
        public Tuple<T2N3V3[], int[]> Subdivide(T2N3V3 v1, T2N3V3 v2, T2N3V3 v3)
        {
            int scale = 6;
            T2N3V3[] v6 = new T2N3V3[scale];
            v6[0] = v1;
            v6[1] = GetMidValue(v1, v2);
            v6[2] = GetMidValue(v3, v1);
            v6[3] = v2;
            v6[4] = GetMidValue(v2, v3);
            v6[5] = v3;
            int[] i12 = new int[12];
            i12[0] = 0;
            i12[1] = 1;
            i12[2] = 2;
            i12[3] = 2;
            i12[4] = 1;
            i12[5] = 4;
            i12[6] = 4;
            i12[7] = 1;
            i12[8] = 3;
            i12[9] = 2;
            i12[10] = 4;
            i12[11] = 5;
            return new Tuple<T2N3V3[], int[]>(v6, i12);
        }

        /// <summary>
        /// Splits every triangle into four with Subdivide, lev times, so the 8 faces of the
        /// octahedron become 8 * 4^lev. Each split's six vertices are appended and its indices
        /// shifted by the count of vertices before it.
        /// </summary>
        public Tuple<T2N3V3[], int[]> Sub(T2N3V3[] vertices, int[] indices)
        {
            // Each pass rebuilds both arrays from scratch. Neighbouring triangles do not share
            // vertices, so the vertex count after a pass is six times the previous triangle count.
            for (int level = 0; level < lev; level++)
            {
                List<T2N3V3> newVertices = new List<T2N3V3>();
                List<int> newIndices = new List<int>();
                for (int i = 0; i < indices.Length; i += 3)
                {
                    Tuple<T2N3V3[], int[]> split = Subdivide(vertices[indices[i]], vertices[indices[i + 1]], vertices[indices[i + 2]]);
                    // Offsets are taken before AddRange. For the second triangle,
                    // newVertices.Count is already 6, so its local index 2 becomes 8.
                    foreach (int index in split.Item2) newIndices.Add(newVertices.Count + index);
                    newVertices.AddRange(split.Item1);
                }
                vertices = newVertices.ToArray();
                indices = newIndices.ToArray();
            }
            return new Tuple<T2N3V3[], int[]>(vertices, indices);
        }
    }

    /// <summary>
    /// Draws a box whose corner positions are in v8 and whose index buffer is eArray. Each face is
    /// drawn from its own block of six indices in eArray, in face order 0 to 5, so eArray must hold
    /// at least 36 indices in that order.
    /// </summary>
    public class Cube : Shape
    {
        internal int id;
        internal System.Drawing.Color color;
        internal Vector3[] v8;
        internal int[] eArray;

        /// <summary>
        /// Uploads the positions only, 12 bytes per Vector3, to match the V3f layout used when
        /// drawing. The colour's random generator is seeded from this object's hash code, so each
        /// channel falls between 0 and 254 and differs from cube to cube.
        /// </summary>
        public override void Init()
        {
            int vboId = 0;
            GL.GenBuffers(1, out vboId);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vboId);
            GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(Vector3.SizeInBytes * v8.Length), v8, BufferUsageHint.StaticDraw);
            Console.WriteLine("vID:{0}", vboId);

            int eboId = 0;
            GL.GenBuffers(1, out eboId);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, eboId);
            GL.BufferData(BufferTarget.ElementArrayBuffer, new IntPtr(sizeof(int) * eArray.Length), eArray, BufferUsageHint.StaticDraw);
            vboID = vboId;
            eboID = eboId;
            IsCreate = true;
            Random rand = new Random(this.GetHashCode());
            Color = System.Drawing.Color.FromArgb(rand.Next(0, 255), rand.Next(0, 255), rand.Next(0, 255));
        }

        /// <summary>
        /// Picks which of the eight v8 points the cube is moved to while drawing. Values outside 0
        /// to 7 leave the cube untranslated.
        /// </summary>
        public int Index { get { return id; } set { id = value; } }

        internal void drawTexture<TIndex, TTex>(TIndex index, TTex texID) { }

        public System.Drawing.Color Color { get { return color; } set { color = value; } }

        /// <summary>
        /// Draws all six faces without texture. The single entry has texture 0, and every face
        /// without an entry also defaults to texture 0.
        /// </summary>
        public override void Draw()
        {
            this.DrawTexTure(0, 0, false);
        }

        /// <summary>
        /// Only the face named by index gets texId. The other five are drawn untextured.
        /// </summary>
        public void DrawTexTure(int index, int texId, bool bAll = false)
        {
            Tuple<int, int, bool>[] testModes = new Tuple<int, int, bool>[] { new Tuple<int, int, bool>(index, texId, bAll) };
            DrawTexTure(testModes);
        }

        /// <summary>
        /// Each tuple is (face, texture name, fit texture to face). Faces with no tuple are drawn
        /// untextured, and if a face appears more than once the first tuple for it wins, because
        /// Array.Find returns the first match. The push and pop keep the translation to v8[id] from
        /// affecting anything drawn after the cube.
        /// </summary>
        public void DrawTexTure(Tuple<int, int, bool>[] its)
        {
            if (!IsCreate) Init();
            GL.BindBuffer(BufferTarget.ArrayBuffer, vboID);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, eboID);
            GL.InterleavedArrays(InterleavedArrayFormat.V3f, 0, IntPtr.Zero);
            GL.PushMatrix();
            if (id >= 0 && id < 8)
                GL.Translate(v8[id]);
            Func<int, Tuple<int, int, bool>> faceEntry = index =>
                Array.Find(its, p => p.Item1 == index) ?? new Tuple<int, int, bool>(index, 0, false);
            // Faces are drawn in order 0 to 5 with normals +Z, +Y, +X, −Y, −X, −Z. Face n reads
            // indices 6n to 6n+5 of eArray.
            DrawTexTure(faceEntry(0), Vector3.UnitZ, new int[] { 0, 1, 2, 0, 2, 3 });
            DrawTexTure(faceEntry(1), Vector3.UnitY, new int[] { 4, 5, 1, 4, 1, 0 });
            DrawTexTure(faceEntry(2), Vector3.UnitX, new int[] { 4, 0, 3, 4, 3, 7 });
            DrawTexTure(faceEntry(3), -Vector3.UnitY, new int[] { 3, 2, 6, 3, 6, 7 });
            DrawTexTure(faceEntry(4), -Vector3.UnitX, new int[] { 1, 5, 6, 1, 6, 2 });
            DrawTexTure(faceEntry(5), -Vector3.UnitZ, new int[] { 5, 4, 7, 5, 7, 6 });
            GL.PopMatrix();
        }

        /// <summary>
        /// The byte offset into the index buffer is face × 6 × 4. Face 2, for example, starts at
        /// byte 48, which is index 12. Texture generation is switched off after each face so that a
        /// textured face's automatic coordinates do not carry over to the next face or to later
        /// drawing.
        /// </summary>
        public void DrawTexTure(Tuple<int, int, bool> ts, Vector3 vector, int[] indexs)
        {
            int face = ts.Item1;
            int texId = ts.Item2;
            bool ball = ts.Item3;
            if (texId != 0)
            {
                GL.BindTexture(TextureTarget.Texture2D, texId);
                GenTexture(vector, ball);
            }
            GL.Normal3(vector);
            GL.DrawElements(BeginMode.Triangles, 6, DrawElementsType.UnsignedInt, new IntPtr(face * sizeof(int) * 6));
            GL.Disable(EnableCap.TextureGenS);
            GL.Disable(EnableCap.TextureGenT);
            GL.Disable(EnableCap.TextureGenR);
            GL.Disable(EnableCap.TextureGenQ);
        }

        /// <summary>
        /// Uses object-linear generation, where s and t are the dot product of a plane with the
        /// vertex (x, y, z, 1). By default s = x and t = y. The ±Y faces map x and z, the ±Z faces
        /// map x and y, and the ±X faces map z and y. A vector that matches none of these exactly
        /// keeps the defaults.
        /// </summary>
        public void GenTexture(Vector3 vector, bool ball)
        {
            GL.Enable(EnableCap.TextureGenS);
            GL.Enable(EnableCap.TextureGenT);
            GL.TexGen(TextureCoordName.S, TextureGenParameter.TextureGenMode, (int)TextureGenMode.ObjectLinear);
            GL.TexGen(TextureCoordName.T, TextureGenParameter.TextureGenMode, (int)TextureGenMode.ObjectLinear);
            float[] s = new float[] { 1f, 0f, 0f, 0f };
            float[] t = new float[] { 0f, 1f, 0f, 0f };
            float uscale = 1f, vscale = 1f, height = 0f;
            // In fit mode, each axis is scaled by the inverse of the cube's edge along that axis,
            // and 0.5 is added. For a cube of edge 2 centred on the origin, x from −1 to 1 gives s
            // = 0.5x + 0.5, which runs from 0 to 1.
            if (ball) height = 0.5f;

            if (vector == Vector3.UnitY || vector == -Vector3.UnitY)
            {
                if (ball)
                {
                    // Edge lengths come from v8[0] compared with v8[1] along x, v8[3] along y and
                    // v8[4] along z. This assumes the corners are stored so that each of those
                    // pairs differs along that one axis.
                    uscale = 1f / (Vector3.Subtract(v8[0], v8[1])).Length;
                    vscale = 1f / (Vector3.Subtract(v8[0], v8[4])).Length;
                }
                s = new float[] { uscale, 0.0f, 0.0f, height };
                t = new float[] { 0.0f, 0.0f, vscale, height };
            }
            if (vector == Vector3.UnitZ || vector == -Vector3.UnitZ)
            {
                if (ball)
                {
                    uscale = 1f / (Vector3.Subtract(v8[0], v8[1])).Length;
                    vscale = 1f / (Vector3.Subtract(v8[0], v8[3])).Length;
                }
                s = new float[] { uscale, 0.0f, 0.0f, height };
                t = new float[] { 0.0f, vscale, 0.0f, height };
            }
            if (vector == Vector3.UnitX || vector == -Vector3.UnitX)
            {
                if (ball)
                {
                    uscale = 1f / (Vector3.Subtract(v8[0], v8[4])).Length;
                    vscale = 1f / (Vector3.Subtract(v8[0], v8[3])).Length;
                }
                s = new float[] { 0.0f, 0.0f, uscale, height };
                t = new float[] { 0.0f, vscale, 0.0f, height };
            }
            GL.TexGen(TextureCoordName.S, TextureGenParameter.ObjectPlane, s);
            GL.TexGen(TextureCoordName.T, TextureGenParameter.ObjectPlane, t);
        }
    }

    /// <summary>
    /// A height-field grid of xr × yr vertices spaced xc and yc apart and centred on the origin. x
    /// and z come from the grid, and the height goes in y. Each of the (xr − 1) × (yr − 1) cells is
    /// drawn as two triangles.
    /// </summary>
    public class Plane : Shape
    {
        internal float yscale;
        internal float xscale;
        internal int yr;
        internal float yc;
        internal int xr;
        internal float xc;
        internal int vboLen;
        internal int eboLen;
        internal Noise.PerlinNoise pNoise;

        /// <summary>
        /// Scale is read as (points along x, points along z, spacing along x, spacing along z). The
        /// default is 100 × 100 at 0.5, which gives 10000 vertices and 9801 cells. At least two
        /// points per side are needed to form any cell.
        /// </summary>
        public Plane(Tuple<int, int, float, float> Scale = null)
        {
            if (Scale != null)
            {
                xr = Scale.Item1;
                yr = Scale.Item2;
                xc = Scale.Item3;
                yc = Scale.Item4;
            }
            else
            {
                xr = 100;
                yr = 100;
                xc = 0.5f;
                yc = 0.5f;
            }
            xscale = xc;
            yscale = yc;
            vboLen = xr * yr;
            eboLen = (xr - 1) * (yr - 1);
            pNoise = new Noise.PerlinNoise();
        }

        /// <summary>
        /// halfx and halfy centre the grid. With the defaults, halfx = 25, so x runs from −25 to
        /// 24.5. Because the random generator has a fixed seed, its sequence repeats each run.
        /// noiseZ ranges from −500 to −400.1; a clock millisecond of 250, for example, gives −475.
        /// </summary>
        public override void Init()
        {
            float halfx = xr * xscale * 0.5f;
            float halfy = yr * yscale * 0.5f;
            Random rand = new Random(222131);
            double noiseZ = DateTime.Now.Millisecond * 0.1 - 500.0;

            // Each row of six floats is one C3fV3f vertex (r, g, b, x, y, z). The rows are
            // contiguous in the two-dimensional array, so the array can be uploaded as is.
            float[,] vboArray = new float[vboLen, 6];
            for (int yx = 0; yx < vboLen; yx++)
                for (int i = 0; i < 6; i++)
                    vboArray[yx, i] = VertexValue(yx, i, halfx, halfy, rand, noiseZ);

            // Each row holds the six indices of one cell's two triangles.
            int[,] eboArray = new int[eboLen, 6];
            for (int yx = 0; yx < eboLen; yx++)
                for (int i = 0; i < 6; i++)
                    eboArray[yx, i] = IndexValue(yx, i);

            int vboId = 0, eboId = 0;
            GL.GenBuffers(1, out vboId);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vboId);
            GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(sizeof(float) * vboLen * 6), vboArray, BufferUsageHint.StaticDraw);
            GL.GenBuffers(1, out eboId);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, eboId);
            GL.BufferData(BufferTarget.ElementArrayBuffer, new IntPtr(sizeof(int) * eboLen * 6), eboArray, BufferUsageHint.StaticDraw);
            vboID = vboId;
            eboID = eboId;
            IsCreate = true;
        }

        /// <summary>
        /// Slots 3 and 5 are the grid position. Slot 4 is the height, from 3D noise whose third
        /// coordinate, noiseZ, Init takes once from the clock's milliseconds, so the whole grid
        /// samples one slice and each Init can produce a different terrain. Slots 0 to 2 are a
        /// colour from Noise2 remapped from -1..1 into 0..1.
        /// </summary>
        private float VertexValue(int yx, int i, float halfx, float halfy, Random rand, double noiseZ)
        {
            // Splits the flat index into row and column using yx = y·xr + x. With xr = 100 and yx
            // = 205, y is 2 and x is 5, so with the defaults the position is x = −22.5, z = −24.
            int y = yx / xr;
            int x = yx % xr;
            if (i == 3) return xc * x - halfx;
            if (i == 5) return yc * y - halfy;
            double noiseX = xc * x - halfx;
            double noiseY = yc * y - halfy;
            float noiseF = (float)pNoise.Noise3(noiseX, noiseY, noiseZ);
            float noise1 = (float)pNoise.PerlinNoise2(noiseX, noiseY, 4, 4.0, 0.25);
            float noise2 = (float)rand.NextDouble();
            // Maps Noise2's −1 to 1 range onto 0 to 1. A value of −0.2, for example, becomes 0.4,
            // which gives the colour (0.2, 0.32, 0.36).
            float noise = (float)(pNoise.Noise2(noiseX, noiseY) + 1.0) * 0.5f;
            if (i == 4) return noiseF;
            if (i == 0) return 0.5f * noise;
            if (i == 1) return 0.8f * noise;
            return 0.9f * noise;
        }

        /// <summary>
        /// Cells are numbered along rows of xr − 1. A cell's corners are a = (y, x), b = (y + 1,
        /// x), c = (y, x + 1) and d = (y + 1, x + 1), and it is drawn as triangles a, b, c and c,
        /// b, d, which wind the same way. With xr = 100, cell 0 gives 0, 100, 1, 1, 100, 101.
        /// </summary>
        private int IndexValue(int yx, int i)
        {
            int y = yx / (xr - 1);
            int x = yx % (xr - 1);
            switch (i)
            {
                case 0: return (y + 0) * xr + x;
                case 1: return (y + 1) * xr + x;
                case 2: return (y + 0) * xr + x + 1;
                case 3: return (y + 0) * xr + x + 1;
                case 4: return (y + 1) * xr + x;
                default: return (y + 1) * xr + x + 1;
            }
        }

        /// <summary>
        /// The C3fV3f layout matches the six-float rows uploaded by Init, and the count is six
        /// indices per cell.
        /// </summary>
        public override void Draw()
        {
            if (!this.IsCreate) this.Init();
            GL.BindBuffer(BufferTarget.ArrayBuffer, this.vboID);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, this.eboID);
            GL.InterleavedArrays(InterleavedArrayFormat.C3fV3f, 0, IntPtr.Zero);
            GL.DrawElements(BeginMode.Triangles, eboLen * 6, DrawElementsType.UnsignedInt, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Holds a position (origin), a pitch (yangle), a yaw (zangle) and a distance (length). In
    /// first-person mode (bThree false) it looks from origin to a point one unit ahead. In
    /// third-person mode it looks back at origin from a point length away.
    /// </summary>
    public class Camera
    {
        internal Vector3 origin;
        internal double length;
        internal double yangle;
        internal double zangle;
        internal bool bThree;

        /// <summary>
        /// Switching mode turns the yaw by π and negates the pitch. Since sin and cos of (yaw + π)
        /// change sign and sin(−pitch) = −sin(pitch), this reverses the Direction offset exactly.
        /// The flip happens on every assignment, so callers toggle the value.
        /// </summary>
        public bool IsThree
        {
            get { return bThree; }
            set
            {
                zangle = zangle + Math.PI;
                yangle = -yangle;
                bThree = value;
            }
        }

        /// <summary>
        /// Eye is origin in first person and the Direction point in third person. Target is the
        /// other of the two, and People follows the same rule as Target.
        /// </summary>
        public Vector3 Eye
        {
            get
            {
                Vector3 e = this.Origin;
                if (bThree) e = this.Direction;
                return e;
            }
        }

        public Vector3 People
        {
            get
            {
                Vector3 e = this.Origin;
                if (!bThree) e = this.Direction;
                return e;
            }
        }

        public Vector3 Target
        {
            get
            {
                Vector3 e = this.Direction;
                if (bThree) e = this.Origin;
                return e;
            }
        }

        public Vector3 Origin { get { return origin; } set { origin = value; } }

        /// <summary>
        /// Negative values become 0.1. Zero is accepted as is.
        /// </summary>
        public double Length
        {
            get { return length; }
            set
            {
                if (value < 0.0) length = 0.1;
                else length = value;
            }
        }

        /// <summary>
        /// Clamps the pitch to between −π and π. An input of 4.0, for example, is stored as π.
        /// </summary>
        public double YAngle
        {
            get { return yangle; }
            set
            {
                if (value > Math.PI) yangle = Math.PI;
                else if (value < -Math.PI) yangle = -Math.PI;
                else yangle = value;
            }
        }

        /// <summary>
        /// Adds or subtracts one full turn once. So 7.0 becomes about 0.717 and −1 becomes about
        /// 5.283, but values more than a turn outside the range remain outside it.
        /// </summary>
        public double ZAngle
        {
            get { return zangle; }
            set
            {
                if (value > Math.PI * 2.0) zangle = value - Math.PI * 2.0;
                else if (value < 0.0) zangle = value + Math.PI * 2.0;
                else zangle = value;
            }
        }

        public double PeopleAngle
        {
            get
            {
                return this.ZAngle + Math.PI / 2.0;
            }
        }

        /// <summary>
        /// Uses spherical coordinates around origin. The horizontal radius is cos(pitch)·len, x
        /// follows sin(yaw), z follows cos(yaw), and y follows sin(pitch)·len. With yaw 0, pitch 0
        /// and len 1, the result is origin + (0, 0, 1).
        /// </summary>
        public Vector3 Direction
        {
            get
            {
                double len = bThree ? length : 1.0;
                double py = Math.Cos(this.YAngle) * len;
                double vx = origin.X + py * Math.Sin(this.ZAngle);
                double vy = origin.Y + len * Math.Sin(this.YAngle);
                double vz = origin.Z + py * Math.Cos(this.ZAngle);
                return new Vector3((float)vx, (float)vy, (float)vz);
            }
        }

        /// <summary>
        /// z moves along the yaw's horizontal direction and x moves sideways, while y moves
        /// straight up in world space. For example, at yaw π/2, z = 1 gives dx = 1 and dz = 0,
        /// which matches Direction. In third person the view runs opposite the yaw, so the offset
        /// is negated to keep forward input moving away from the eye. The log lines print the
        /// position from before the move.
        /// </summary>
        public void Transelt(double x, double y, double z)
        {
            double sinZ = Math.Sin(ZAngle);
            double cosZ = Math.Cos(ZAngle);
            double dx = x * cosZ + z * sinZ;
            double dz = z * cosZ - x * sinZ;
            if (bThree)
            {
                dx = -dx;
                dz = -dz;
            }
            double vx = origin.X + dx;
            double vy = origin.Y + y;
            double vz = origin.Z + dz;
            Console.WriteLine("Origin x:{0:F6}, y:{1:F6}, z:{2:F6}", Origin.X, Origin.Y, Origin.Z);
            Console.WriteLine("Direction x:{0:F6}, y:{1:F6}, z:{2:F6}", Direction.X, Direction.Y, Direction.Z);
            origin = new Vector3((float)vx, (float)vy, (float)vz);
        }

        /// <summary>
        /// Decreases the yaw by x and increases the pitch by y. In third person, where the mode
        /// switch negated the pitch, the vertical input is inverted so that dragging still feels
        /// the same. The locals shadow the fields, which is why the last two lines assign through
        /// this.
        /// </summary>
        public void Rotate(double x, double y)
        {
            double zangle = ZAngle - x;
            double yy = bThree ? -y : y;
            double yangle = YAngle + yy;
            Console.WriteLine("xangle:{0:F6}, yangle:{1:F6}", ZAngle * 180.0 / Math.PI, YAngle * 180.0 / Math.PI);
            this.yangle = yangle;
            this.zangle = zangle;
        }
    }

    public class UICamera
    {
        /// <summary>
        /// caram is the camera being driven, and offest is the step size for both movement and
        /// mouse sensitivity.
        /// </summary>
        internal Camera caram;
        internal double offest;
        internal Vector2 oldMouseLocation;
        internal bool oldKeyV;

        /// <summary>
        /// Starts with a step of 0.1, the value the comments below work with.
        /// </summary>
        public UICamera()
        {
            caram = new Camera();
            offest = 0.1;
        }

        public double Offest { get { return offest; } set { offest = value; } }
        public Vector3 Eye { get { return caram.Eye; } }
        public Vector3 Target { get { return caram.Target; } }
        public Vector3 People { get { return caram.People; } }

        /// <summary>
        /// Polled once per frame, so a held key repeats every frame. V toggles the view once per
        /// press, however long it stays down.
        /// </summary>
        public void UIChange(KeyboardDevice keyBoard, MouseDevice mouse)
        {
            // E and D move forward and back along the view, S and F move sideways in opposite
            // directions, and Space moves up. Space with left Shift moves down instead of up.
            if (keyBoard[Key.E]) caram.Transelt(0.0, 0.0, 1.0 * offest);
            if (keyBoard[Key.D]) caram.Transelt(0.0, 0.0, -1.0 * offest);
            if (keyBoard[Key.S]) caram.Transelt(1.0 * offest, 0.0, 0.0);
            if (keyBoard[Key.F]) caram.Transelt(-1.0 * offest, 0.0, 0.0);
            if (keyBoard[Key.Space] && keyBoard[Key.ShiftLeft]) caram.Transelt(0.0, -1.0 * offest, 0.0);
            else if (keyBoard[Key.Space]) caram.Transelt(0.0, 1.0 * offest, 0.0);
            // The result is compared with the previous frame's key state, so a held V toggles only
            // on the frame it goes down.
            if (keyBoard[Key.V] && !oldKeyV) caram.IsThree = !caram.IsThree;
            oldKeyV = keyBoard[Key.V];
            // Up triples the step (0.1 becomes 0.3) and Down halves it (0.1 becomes 0.05), on
            // every frame the key is held.
            if (keyBoard[Key.Up]) offest = offest + offest / 0.5;
            if (keyBoard[Key.Down]) offest = offest - offest * 0.5;
            // While the right button is held, the movement since the last frame is scaled by
            // offest × 0.1 and turned into a rotation, with y negated. With a step of 0.1, moving
            // 10 pixels right turns the yaw by 0.1 radians. The zero check only catches the first
            // frame, before any position has been stored.
            if (mouse[MouseButton.Right])
            {
                if (oldMouseLocation == Vector2.Zero)
                {
                    oldMouseLocation = new Vector2((float)mouse.X, (float)mouse.Y);
                }
                else
                {
                    double x0 = (double)mouse.X - (double)oldMouseLocation.X;
                    double y0 = (double)mouse.Y - (double)oldMouseLocation.Y;
                    double x1 = x0 * offest * 0.1;
                    double y1 = y0 * offest * -0.1;
                    caram.Rotate(x1, y1);
                }
            }
            // This runs every frame whether or not the button is held, so a new drag measures from
            // the previous frame rather than from where the last drag ended.
            oldMouseLocation = new Vector2((float)mouse.X, (float)mouse.Y);
        }

        public void Transelt(double x, double y, double z)
        {
            caram.Transelt(x, y, z);
        }

        public void Rotate(double x, double y)
        {
            caram.Rotate(x, y);
        }
    }

    public class TexTure
    {
        /// <summary>
        /// The extension check is case-sensitive, so only ".tga" goes to the Targa loader and every
        /// other extension goes to Bitmap. Locking the pixels as 32-bit ARGB puts the bytes in B,
        /// G, R, A order in memory, which is why the upload says Bgra. Only level 0 is uploaded, so
        /// the Linear minification filter is what makes the texture usable without mipmaps. The new
        /// texture is left bound when the method returns.
        /// </summary>
        public static int Load(string path)
        {
            int textureID = 0;
            GL.GenTextures(1, out textureID);
            System.Drawing.Bitmap img =
                Path.GetExtension(path) == ".tga"
                ? Paloma.TargaImage.LoadTargaImage(path)
                : new System.Drawing.Bitmap(path);
            GL.BindTexture(TextureTarget.Texture2D, textureID);
            System.Drawing.Imaging.BitmapData tData = img.LockBits(new System.Drawing.Rectangle(0, 0, img.Width, img.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, tData.Width, tData.Height, 0, PixelFormat.Bgra, PixelType.UnsignedByte, tData.Scan0);
            img.UnlockBits(tData);
            img.Dispose();
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            return textureID;
        }

        /// <summary>
        /// Loads each path in the same way as Load(string) and returns the texture names in the
        /// same order as the paths.
        /// </summary>
        public static int[] Load(string[] path)
        {
            int[] textureIDs = new int[path.Length];
            for (int index = 0; index <= path.Length - 1; index++)
            {
                GL.GenTextures(1, out textureIDs[index]);
                System.Drawing.Bitmap img =
                    Path.GetExtension(path[index]) == ".tga"
                    ? Paloma.TargaImage.LoadTargaImage(path[index])
                    : new System.Drawing.Bitmap(path[index]);
                GL.BindTexture(TextureTarget.Texture2D, textureIDs[index]);
                System.Drawing.Imaging.BitmapData tData = img.LockBits(new System.Drawing.Rectangle(0, 0, img.Width, img.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, tData.Width, tData.Height, 0, PixelFormat.Bgra, PixelType.UnsignedByte, tData.Scan0);
                img.UnlockBits(tData);
                img.Dispose();
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            }
            return textureIDs;
        }
    }

    public class HLight
    {
        /// <summary>
        /// index is the fixed-function light this object configures, and its location, colour and
        /// spot settings are arrays passed to GL as they are.
        /// </summary>
        internal LightName index;
        internal float[] location;
        internal float[] ambient;
        internal float[] diffuse;
        internal float[] specular;
        internal bool isSpot;
        internal float[] spotDirection;
        internal float spotCutoff;
        internal bool isOpen;

        public HLight(LightName index)
        {
            this.index = index;
        }

        public LightName Index { get { return index; } }
        public float[] Location { get { return location; } set { location = value; } }
        public float[] Ambient { get { return ambient; } set { ambient = value; } }
        public float[] Diffuse { get { return diffuse; } set { diffuse = value; } }
        public float[] Specular { get { return specular; } set { specular = value; } }
        public bool IsSpot { get { return isSpot; } set { isSpot = value; } }
        public float[] SpotDirection { get { return spotDirection; } set { spotDirection = value; } }
        public float SpotCutoff { get { return spotCutoff; } set { spotCutoff = value; } }
        public bool IsOpen { get { return isOpen; } set { isOpen = value; } }

        /// <summary>
        /// The cast to EnableCap works because LightName and EnableCap use the same numeric values
        /// for the GL lights. Location, Diffuse and Specular are sent only when they are set, while
        /// Ambient is always sent. GL transforms the position by the modelview matrix current at
        /// the moment of the call, so the camera transform must be in place before this runs.
        /// </summary>
        public void Light()
        {
            EnableCap index = (EnableCap)Index;
            GL.Enable(index);
            if (Location != null) GL.Light(Index, LightParameter.Position, Location);
            GL.Light(Index, LightParameter.Ambient, Ambient);
            if (Diffuse != null) GL.Light(Index, LightParameter.Diffuse, Diffuse);
            if (Specular != null) GL.Light(Index, LightParameter.Specular, Specular);
            if (IsSpot)
            {
                GL.Light(Index, LightParameter.SpotDirection, SpotDirection);
                GL.Light(Index, LightParameter.SpotCutoff, SpotCutoff);
            }
        }

        /// <summary>
        /// Copies the array references, not their contents, so changing an element of one light's
        /// array also changes the copy's.
        /// </summary>
        public HLight Copy(LightName index)
        {
            HLight light = new HLight(index);
            light.Location = Location;
            light.Ambient = Ambient;
            light.Diffuse = Diffuse;
            light.Specular = Specular;
            light.IsSpot = IsSpot;
            light.SpotDirection = SpotDirection;
            light.SpotCutoff = SpotCutoff;
            return light;
        }
    }

    /// <summary>
    /// Wraps one Cg context with at most one vertex program and one fragment program. Each program
    /// slot is an F# option that stays None until its Create method runs, and EnableProfile,
    /// UpdateParameter, DisableProfile and Unload all skip an empty slot.
    /// </summary>
    public class CgContext
    {
        internal CgNet.Context cgContext;
        internal Dictionary<string, CgNet.Parameter> vertexParameters;
        internal Dictionary<string, CgNet.Parameter> fragmentParameters;
        internal FSharpOption<CgNet.Program> vertexProgram = FSharpOption<CgNet.Program>.None;
        internal FSharpOption<CgNet.Program> fragmentProgram = FSharpOption<CgNet.Program>.None;
        internal CgNet.ProfileType vectexProfile = CgNet.ProfileType.Unknown;
        internal CgNet.ProfileType fragmentProfile = CgNet.ProfileType.Unknown;
        internal string errorMessage = "";

        public CgContext()
        {
            cgContext = CgNet.Context.Create();
            vertexParameters = new Dictionary<string, CgNet.Parameter>();
            fragmentParameters = new Dictionary<string, CgNet.Parameter>();
        }

        public FSharpOption<CgNet.Program> VertexProgram { get { return vertexProgram; } set { vertexProgram = value; } }
        public FSharpOption<CgNet.Program> FragmentProgram { get { return fragmentProgram; } set { fragmentProgram = value; } }
        public CgNet.ProfileType VectexProfile { get { return vectexProfile; } set { vectexProfile = value; } }
        public CgNet.ProfileType FragmentProfile { get { return fragmentProfile; } set { fragmentProfile = value; } }
        public string ErrorMessage { get { return errorMessage; } set { errorMessage = value; } }

        /// <summary>
        /// Compiles the named entry point with the newest vertex profile the driver reports. The
        /// compiler listing is stored in ErrorMessage, and the program is loaded into GL before it
        /// is stored.
        /// </summary>
        public void CreateVectexProgram(string fileName, string programName)
        {
            VectexProfile = CgNet.GL.CgGL.GetLatestProfile(CgNet.GL.ProfileClass.Vertex);
            CgNet.GL.CgGL.SetOptimalOptions(VectexProfile);
            CgNet.Program v = cgContext.CreateProgramFromFile(CgNet.ProgramType.Source, fileName, VectexProfile, programName, null);
            ErrorMessage = cgContext.LastListing;
            CgNet.GL.CgGLProgram.Load(v);
            VertexProgram = FSharpOption<CgNet.Program>.Some(v);
        }

        public void CreateFragmentProgram(string fileName, string programName)
        {
            FragmentProfile = CgNet.GL.CgGL.GetLatestProfile(CgNet.GL.ProfileClass.Fragment);
            CgNet.GL.CgGL.SetOptimalOptions(FragmentProfile);
            CgNet.Program v = cgContext.CreateProgramFromFile(CgNet.ProgramType.Source, fileName, FragmentProfile, programName, null);
            ErrorMessage = cgContext.LastListing;
            CgNet.GL.CgGLProgram.Load(v);
            FragmentProgram = FSharpOption<CgNet.Program>.Some(v);
        }

        /// <summary>
        /// Looks each name up once and caches it, so repeated lookups are cheap. Because of the
        /// cache, a name keeps the parameter from the program that existed when it was first
        /// requested. CreateVectexProgram must have run before this is called.
        /// </summary>
        public CgNet.Parameter VertexParameter(string name)
        {
            if (!vertexParameters.ContainsKey(name))
                vertexParameters[name] = VertexProgram.Value.GetNamedParameter(name);
            return vertexParameters[name];
        }

        /// <summary>
        /// Works like VertexParameter, for the fragment program, and needs CreateFragmentProgram to
        /// have run first.
        /// </summary>
        public CgNet.Parameter FragmentParameter(string name)
        {
            if (!fragmentParameters.ContainsKey(name))
                fragmentParameters[name] = FragmentProgram.Value.GetNamedParameter(name);
            return fragmentParameters[name];
        }

        /// <summary>
        /// Binds each program that exists and enables its profile. This must happen before drawing
        /// with the shaders; DisableProfile is the matching step afterwards.
        /// </summary>
        public void EnableProfile()
        {
            if (OptionModule.IsSome(VertexProgram))
            {
                CgNet.GL.CgGLProgram.Bind(VertexProgram.Value);
                CgNet.GL.CgGL.EnableProfile(VectexProfile);
            }
            if (OptionModule.IsSome(FragmentProgram))
            {
                CgNet.GL.CgGLProgram.Bind(FragmentProgram.Value);
                CgNet.GL.CgGL.EnableProfile(FragmentProfile);
            }
        }

        /// <summary>
        /// Sends parameter values set since the last update to each program that exists.
        /// </summary>
        public void UpdateParameter()
        {
            if (OptionModule.IsSome(VertexProgram)) VertexProgram.Value.UpdateParameters();
            if (OptionModule.IsSome(FragmentProgram)) FragmentProgram.Value.UpdateParameters();
        }

        public void DisableProfile()
        {
            if (OptionModule.IsSome(VertexProgram)) CgNet.GL.CgGLProgram.DisableProgramProfiles(VertexProgram.Value);
            if (OptionModule.IsSome(FragmentProgram)) CgNet.GL.CgGLProgram.DisableProgramProfiles(FragmentProgram.Value);
        }

        /// <summary>
        /// Disposes the programs before the context that created them.
        /// </summary>
        public void Unload()
        {
            if (OptionModule.IsSome(VertexProgram)) VertexProgram.Value.Dispose();
            if (OptionModule.IsSome(FragmentProgram)) FragmentProgram.Value.Dispose();
            cgContext.Dispose();
        }
    }

    /// <summary>
    /// Keeps a model matrix and its inverse. Setting Translation, Rotate or RotateAngle recomputes
    /// both immediately, but setting IsFirstRotate does not take effect until one of those three is
    /// set again. Until then, ModelMatrix is the all-zero default.
    /// </summary>
    public class ModelCommon
    {
        internal Vector3 translation;
        internal Vector3 rotate;
        internal float rotateAngle;
        internal bool bFirstRotate;
        internal Matrix4 m;
        internal Matrix4 inv;

        public bool IsFirstRotate { get { return bFirstRotate; } set { bFirstRotate = value; } }

        public Vector3 Translation { get { return translation; } set { translation = value; this.getLazyModelMatrix(); } }
        public Vector3 Rotate { get { return rotate; } set { rotate = value; this.getLazyModelMatrix(); } }
        public float RotateAngle { get { return rotateAngle; } set { rotateAngle = value; this.getLazyModelMatrix(); } }

        public Matrix4 ModelMatrix { get { return m; } }
        public Matrix4 InvertMatrix { get { return inv; } }

        /// <summary>
        /// A zero axis gives the identity rotation. With OpenTK's row vectors, Mult(A, B) applies A
        /// first, so when bFirstRotate is true a point is translated and then rotated about the
        /// origin, and when it is false the point is rotated in place and then moved. RotateAngle
        /// is in radians.
        /// </summary>
        internal Tuple<Matrix4, Matrix4> getLazyModelMatrix()
        {
            Matrix4 translationMatrix = Matrix4.CreateTranslation(translation);
            Matrix4 rotateMatrix = rotate == Vector3.Zero ? Matrix4.Identity : Matrix4.CreateFromAxisAngle(rotate, rotateAngle);
            if (bFirstRotate) m = Matrix4.Mult(translationMatrix, rotateMatrix);
            else m = Matrix4.Mult(rotateMatrix, translationMatrix);
            inv = Matrix4.Invert(m);
            return new Tuple<Matrix4, Matrix4>(m, inv);
        }
    }
}
