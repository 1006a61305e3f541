/*
 * Loads a skinned model from a text mesh file and, optionally, a text animation file, and draws it
 * with OpenGL through OpenTK. Md5Model.LoadModel reads both files line by line. It hands each
 * recognised line to a SetValue parser that tokenises it with getLineData and fills the joints,
 * vertices, triangles and weights of each mesh, then the hierarchy, bounds, base pose and frames
 * of the animation. After loading, Animation.CreateFrameSkeleton turns every frame into
 * model-space joint poses, which GetCurrentFrameSkeleton blends for the current time. Drawing
 * takes one of two paths: CreateVBO skins the vertices with the mesh file's joints and uploads
 * them once for DrawModel, while Render reskins every vertex for the current time on each call and
 * draws from client memory. Meshes store one row per triangle corner, so both paths draw rows 0 to
 * three times the face count minus one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Graphics.OpenGL;
using OpenTK;
using System.IO;
using Microsoft.FSharp.Core;

public static partial class Md5File
{
    
    /// <summary>
    /// Keeps a token only if it is non-empty and not a lone parenthesis, so the grouping brackets
    /// in text such as ( 0 0 0 ) vanish while the numbers inside survive; a parenthesis joined to a
    /// number, as in (0, is kept as one token.
    /// </summary>
    public static bool filtLine(string line)
    {
        return (!string.IsNullOrEmpty(line) )&& (!string.Equals(line, "(") )&& (!string.Equals(line, ")"));
    }
    
    public static float getFloat(string str)
    {
        float r = 0f;
        // TryParse sets the out value to 0 on failure, so bad or missing numbers quietly parse as
        // 0 instead of throwing. The invariant culture keeps "." as the decimal point on any
        // system locale. The same rules apply to every parser here.
        return Tuple.Create(float.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out r), r).Item2;
    }
    
    /// <summary>
    /// Splits a line on spaces, tabs and double quotes and keeps the tokens filtLine keeps, so
    /// "\"origin\" -1 ( 0 0 0 )" gives origin, -1, 0, 0, 0.
    /// </summary>
    public static string[] getLineData(string line)
    {
        // Splitting on every separator leaves empty strings between adjacent separators, such as
        // the two around a quoted name; the filter removes them along with the bare parentheses.
        return Microsoft.FSharp.Collections.ArrayModule.Filter<string>(new LineFilter(), line.Split(new char[] { ' ', '\t', '"' }));
    }
    
    /// <summary>
    /// Unlike getFloat, this parses with the current culture's integer rules; a malformed or
    /// missing token also comes out as 0.
    /// </summary>
    public static int getInt(string str)
    {
        int index = 0;
        return Tuple.Create(int.TryParse(str, out index), index).Item2;
    }
    
    /// <summary>
    /// Rebuilds the fourth component of a unit quaternion from the three stored ones, using
    /// x²+y²+z²+w²=1 and taking the negative root. Example: x=0.6, y=0, z=0 gives a term of 0.64
    /// and w=-0.8. When rounding pushes the term below zero for a nearly full-length vector, w is
    /// clamped to 0 rather than taking the root of a negative number.
    /// </summary>
    public static float getw(float x, float y, float z)
    {
        float term = ((1f - (x * x)) - (y * y)) - (z * z);
        if (term < 0f)
        {
            return 0f;
        }
        else
        {
            return (float)(-Math.Sqrt(term));
        }
    }

    [Serializable]
    internal partial class LineFilter : Microsoft.FSharp.Core.FSharpFunc<string, bool>
    {
        
        internal LineFilter() : 
                base()
        {
        }

        /// <summary>
        /// Adapts filtLine to the F# function type that ArrayModule.Filter takes in getLineData.
        /// </summary>
        public override bool Invoke(string line)
        {
            return Md5File.filtLine(line);
        }
    }
    
    /// <summary>
    /// A joint pose. The mesh file's joints block gives bind-pose joints with a name and parent,
    /// while GetCurrentFrameSkeleton builds ones with only Index, Position and Quat filled.
    /// SkinVertex reads Position and Quat directly without combining them with any parent, so both
    /// kinds are used as model-space poses.
    /// </summary>
    [Serializable]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class Md5Joint
    {
        internal string name;
        
        internal int index;
        
        internal Vector3 position;
        
        internal Quaternion quat;
        
        /// <summary>
        /// Position of the parent in the same joint list, taken from the second token of a joints
        /// line.
        /// </summary>
        internal int parentIndex;
        
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
        
        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }
        
        public Vector3 Position
        {
            get
            {
                return position;
            }
            set
            {
                position = value;
            }
        }
        
        public Quaternion Quat
        {
            get
            {
                return quat;
            }
            set
            {
                quat = value;
            }
        }
        
        public int ParentIndex
        {
            get
            {
                return parentIndex;
            }
            set
            {
                parentIndex = value;
            }
        }
        
        /// <summary>
        /// Expects the tokens name, parent, x, y, z, qx, qy, qz once getLineData has removed quotes
        /// and parentheses. Example: "origin" -1 ( 0 0 5 ) ( 0.6 0 0 ) gives name origin, parent
        /// -1, position (0,0,5) and quaternion (0.6,0,0,-0.8). A line with fewer than eight tokens
        /// throws IndexOutOfRangeException.
        /// </summary>
        public Md5Joint SetValue(string line, int ind)
        {
            string[] values = Md5File.getLineData(line);
            Tuple<Vector3, Quaternion> pose;
            var parse = new JointFloatParser();
            Tuple<float, float, float, float, float, float> numbers = Tuple.Create(parse.Invoke(values[2]), parse.Invoke(values[3]), parse.Invoke(values[4]), parse.Invoke(values[5]), parse.Invoke(values[6]), parse.Invoke(values[7]));
            float z = numbers.Item3;
            float y = numbers.Item2;
            float x = numbers.Item1;
            float qz = numbers.Item6;
            float qy = numbers.Item5;
            float qx = numbers.Item4;
            // The file stores only three quaternion components, so w is derived here with getw.
            float qw = Md5File.getw(qx, qy, qz);
            pose = Tuple.Create(new Vector3(x, y, z), new Quaternion(qx, qy, qz, qw));
            Quaternion q = pose.Item2;
            Vector3 vec = pose.Item1;
            Name = values[0];
            int parent = 0;
            // A parent token that fails to parse becomes 0, the first joint, rather than a
            // negative root marker.
            ParentIndex = Tuple.Create(int.TryParse(values[1], out parent), parent).Item2;
            Position = vec;
            Quat = q;
            return this;
        }
    }

    /// <summary>
    /// Adapts getFloat to an F# function. The vertex, weight, base-frame and frame parsers below do
    /// the same for their own SetValue.
    /// </summary>
    [Serializable]
    internal class JointFloatParser : Microsoft.FSharp.Core.FSharpFunc<string, float>
    {
        
        internal JointFloatParser() : 
                base()
        {
        }
        
        public override float Invoke(string str)
        {
            return Md5File.getFloat(str);
        }
    }

    /// <summary>
    /// One mesh vertex: a texture coordinate plus a slice of the owning mesh's weight list.
    /// Position is not in the file and stays zero until SkinVertex writes it.
    /// </summary>
    [Serializable]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class Md5Vert
    {
        /// <summary>
        /// Number read from the vert line; triangles find vertices by their position in Verts, not
        /// by this value.
        /// </summary>
        internal int index;
        
        internal Vector2 texcoord;
        
        /// <summary>
        /// First entry of the owning Md5Mesh.Weights used by this vertex; the slice runs to
        /// weightStart + weightCount - 1.
        /// </summary>
        internal int weightStart;
        
        internal int weightCount;
        
        internal Vector3 position;
        
        internal Vector3 normal;
        
        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }
        
        public Vector2 Texcoord
        {
            get
            {
                return texcoord;
            }
            set
            {
                texcoord = value;
            }
        }
        
        public int WeightStart
        {
            get
            {
                return weightStart;
            }
            set
            {
                weightStart = value;
            }
        }
        
        public int WeightCount
        {
            get
            {
                return weightCount;
            }
            set
            {
                weightCount = value;
            }
        }
        
        public Vector3 Position
        {
            get
            {
                return position;
            }
            set
            {
                position = value;
            }
        }
        
        public Vector3 Normal
        {
            get
            {
                return normal;
            }
            set
            {
                normal = value;
            }
        }
        
        /// <summary>
        /// Token 0 is the vert keyword, which is skipped. Example: vert 3 ( 0.5 0.25 ) 10 2 gives
        /// Index 3, Texcoord (0.5, 0.25), and weights 10 and 11 of the mesh.
        /// </summary>
        public Md5Vert SetValue(string line)
        {
            string[] strArray = Md5File.getLineData(line);
            var parse = new VertFloatParser();
            int vertIndex = 0;
            Index = Tuple.Create(int.TryParse(strArray[1], out vertIndex), vertIndex).Item2;
            Texcoord = new Vector2(parse.Invoke(strArray[2]), parse.Invoke(strArray[3]));
            int start = 0;
            WeightStart = Tuple.Create(int.TryParse(strArray[4], out start), start).Item2;
            int count = 0;
            WeightCount = Tuple.Create(int.TryParse(strArray[5], out count), count).Item2;
            return this;
        }
        
        /// <summary>
        /// Five floats in the order u, v, then x, y, z, matching the T2fV3f interleaved layout that
        /// DrawVBO and Render declare. A new array is built on every read.
        /// </summary>
        public float[] DataArray
        {
            get
            {
                return new float[] { Texcoord.X, Texcoord.Y, Position.X, Position.Y, Position.Z };
            }
        }
    }

    [Serializable]
    internal class VertFloatParser : Microsoft.FSharp.Core.FSharpFunc<string, float>
    {
        
        internal VertFloatParser() : 
                base()
        {
        }
        
        public override float Invoke(string str)
        {
            return Md5File.getFloat(str);
        }
    }

    [Serializable]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class Md5Tri
    {
        /// <summary>
        /// Number read from the tri line; drawing walks Faces by list position and does not use it.
        /// </summary>
        internal int index;
        
        /// <summary>
        /// Three indices into the owning mesh's Verts, one per corner in file order; VboVertexData
        /// and RenderVertexData read them as corners 0, 1 and 2.
        /// </summary>
        internal int[] vertorIndexs;
        
        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }
        
        public int[] VertorIndexs
        {
            get
            {
                return vertorIndexs;
            }
            set
            {
                vertorIndexs = value;
            }
        }
        
        /// <summary>
        /// Example: tri 4 0 2 1 gives Index 4 and corners 0, 2, 1. Any token that fails to parse
        /// becomes 0, which points that corner at the first vertex.
        /// </summary>
        public Md5Tri SetValue(string line)
        {
            string[] strArray = Md5File.getLineData(line);
            var parse = new TriIntParser();
            Index = parse.Invoke(strArray[1]);
            VertorIndexs = new int[] { parse.Invoke(strArray[2]), parse.Invoke(strArray[3]), parse.Invoke(strArray[4]) };
            return this;
        }
    }

    [Serializable]
    internal class TriIntParser : Microsoft.FSharp.Core.FSharpFunc<string, int>
    {
        
        internal TriIntParser() : 
                base()
        {
        }
        
        /// <summary>
        /// Integer counterpart of the float parsers, with the same rule that a failed parse yields
        /// 0.
        /// </summary>
        public override int Invoke(string str)
        {
            int r = 0;
            return Tuple.Create(int.TryParse(str, out r), r).Item2;
        }
    }

    /// <summary>
    /// One skinning influence: a joint, a bias factor and an offset in that joint's frame, which
    /// SkinVertex rotates and moves by the joint's pose.
    /// </summary>
    [Serializable]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class Md5Weight
    {
        internal int index;
        
        /// <summary>
        /// Index into whichever joint list is handed to SkinVertex, either the bind pose or the
        /// current animated pose.
        /// </summary>
        internal int jointIndex;
        
        /// <summary>
        /// Factor by which this influence's transformed position is scaled in the skinned sum.
        /// </summary>
        internal float bias;
        
        /// <summary>
        /// Offset from the joint, expressed in the joint's own rotated frame.
        /// </summary>
        internal Vector3 position;
        
        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }
        
        public int JointIndex
        {
            get
            {
                return jointIndex;
            }
            set
            {
                jointIndex = value;
            }
        }
        
        public float Bias
        {
            get
            {
                return bias;
            }
            set
            {
                bias = value;
            }
        }
        
        public Vector3 Position
        {
            get
            {
                return position;
            }
            set
            {
                position = value;
            }
        }
        
        public Md5Weight SetValue(string line)
        {
            // This line is split only on spaces and tabs, so the parentheses stay as tokens.
            // Example: weight 5 2 0.5 ( 1 2 3 ) becomes weight, 5, 2, 0.5, (, 1, 2, 3, ). That is
            // why the bias is token 3, token 4 is the opening parenthesis, and the offset comes
            // from tokens 5 to 7.
            string[] strArray = Microsoft.FSharp.Collections.ArrayModule.Filter<string>(new NonEmptyFilter(), line.Split(new char[] { ' ', '\t' }));
            var parse = new WeightFloatParser();
            int weightIndex = 0;
            Index = Tuple.Create(int.TryParse(strArray[1], out weightIndex), weightIndex).Item2;
            int joint = 0;
            JointIndex = Tuple.Create(int.TryParse(strArray[2], out joint), joint).Item2;
            Bias = parse.Invoke(strArray[3]);
            Position = new Vector3(parse.Invoke(strArray[5]), parse.Invoke(strArray[6]), parse.Invoke(strArray[7]));
            return this;
        }
    }

    [Serializable]
    internal class NonEmptyFilter : Microsoft.FSharp.Core.FSharpFunc<string, bool>
    {
        
        internal NonEmptyFilter() : 
                base()
        {
        }
        
        /// <summary>
        /// Drops the empty strings that runs of spaces or tabs leave behind after Split.
        /// </summary>
        public override bool Invoke(string p)
        {
            return !string.IsNullOrEmpty(p);
        }
    }

    [Serializable]
    internal class WeightFloatParser : Microsoft.FSharp.Core.FSharpFunc<string, float>
    {
        
        internal WeightFloatParser() : 
                base()
        {
        }
        
        public override float Invoke(string str)
        {
            return Md5File.getFloat(str);
        }
    }

    /// <summary>
    /// Holds one mesh's parsed data and its GL objects. Rows for drawing are built per triangle
    /// corner rather than per shared vertex, so a vertex used by several triangles appears once in
    /// each of them.
    /// </summary>
    [Serializable]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class Md5Mesh
    {
        /// <summary>
        /// Buffer names from GL.GenBuffers, 0 until CreateVBO runs; DrawVBO checks both before it
        /// draws.
        /// </summary>
        internal int vbo;
            
        internal int ebo;
        
        /// <summary>
        /// Texture name from Common.TexTure.Load, or 0 for none; a value above 0 turns texturing on
        /// while drawing.
        /// </summary>
        internal int texID;
        
        /// <summary>
        /// Built by LoadModel from the shader token and the mesh file's folder, and loaded as the
        /// texture image when such a file exists.
        /// </summary>
        internal string shaderPath = "";
        
        internal List<Md5Vert> verts = new List<Md5Vert>();
        
        internal List<Md5Tri> faces = new List<Md5Tri>();
        
        internal List<Md5Weight> weights = new List<Md5Weight>();
        
        public int TexID
        {
            get
            {
                return texID;
            }
            set
            {
                texID = value;
            }
        }
        
        public string ShaderPath
        {
            get
            {
                return shaderPath;
            }
            set
            {
                shaderPath = value;
            }
        }
        
        public List<Md5Vert> Verts
        {
            get
            {
                return verts;
            }
            set
            {
                verts = value;
            }
        }
        
        public List<Md5Tri> Faces
        {
            get
            {
                return faces;
            }
            set
            {
                faces = value;
            }
        }
        
        public List<Md5Weight> Weights
        {
            get
            {
                return weights;
            }
            set
            {
                weights = value;
            }
        }
        
        
        /// <summary>
        /// Three rows per triangle. Example: 10 faces give 30 rows of 5 floats each, 150 floats in
        /// all.
        /// </summary>
        public int ElementCount
        {
            get
            {
                return Faces.Count * 3;
            }
        }
        
        
        /// <summary>
        /// Copies the vertices' current positions into the buffer, so skinning must run first;
        /// Md5Model.CreateVBO does that with the bind pose.
        /// </summary>
        public void CreateVBO()
        {
            var vertexFunc = new VboVertexData(this);
            // Row i holds face i / 3, corner i % 3, with its five columns taken from that vertex's
            // DataArray.
            float[,] vertexData = Microsoft.FSharp.Collections.Array2DModule.Initialize<float>(ElementCount, 5, vertexFunc);
            int vboId = 0;
            GL.GenBuffers(1, out vboId);
            vbo = vboId;
            GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
            // The byte size is 4 bytes per float times 5 floats per row times the row count, so 30
            // rows give 600 bytes.
            GL.BufferData<float>(BufferTarget.ArrayBuffer, (IntPtr)(sizeof(float) * ElementCount * 5), vertexData, BufferUsageHint.StaticDraw);
            int lastIndex = ElementCount - 1;
            // Rows are already in draw order, so the element buffer is just 0, 1, ...,
            // ElementCount - 1; with no faces the range is empty.
            int[] indices = Operators.CreateSequence<int>(Operators.OperatorIntrinsics.RangeInt32(0, 1, lastIndex)).ToArray<int>();
            int eboId = 0;
            GL.GenBuffers(1, out eboId);
            ebo = eboId;
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, ebo);
            GL.BufferData<int>(BufferTarget.ElementArrayBuffer, (IntPtr)(sizeof(int) * ElementCount), indices, BufferUsageHint.StaticDraw);
            // The texture is loaded here only when the path names an existing file; otherwise
            // TexID keeps its value.
            if (File.Exists(ShaderPath))
            {
                TexID = Common.TexTure.Load(ShaderPath);
            }
        }

        /// <summary>
        /// Draws from the buffers that CreateVBO filled, and does nothing while either buffer name
        /// is still 0.
        /// </summary>
        public void DrawVBO()
        {
            if (vbo > 0 && ebo > 0)
            {
                GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, ebo);
                if (TexID > 0)
                {
                    GL.Enable(EnableCap.Texture2D);
                    GL.BindTexture(TextureTarget.Texture2D, TexID);
                }
                // With both buffers bound, the zero pointer is an offset into the vertex buffer,
                // and stride 0 means the rows are packed back to back at 20 bytes each.
                GL.InterleavedArrays(InterleavedArrayFormat.T2fV3f, 0, IntPtr.Zero);
                // Here the zero pointer is an offset into the bound element buffer.
                GL.DrawElements(BeginMode.Triangles, ElementCount, DrawElementsType.UnsignedInt, IntPtr.Zero);
                // Texturing is switched off after each draw, so a later mesh without a texture is
                // drawn untextured.
                GL.Disable(EnableCap.Texture2D);
            }
        }

        
        /// <summary>
        /// Rebuilds the corner array from the current vertex positions on every call. This draws
        /// from client memory rather than the VBO, which snapshots positions only when CreateVBO
        /// runs, so the buffers CreateVBO leaves bound are unbound first, and the array stays
        /// pinned until the draw call has read it.
        /// </summary>
        public void Render()
        {
            // RenderVertexData builds the rows from the Position values that SkinMesh has just
            // written.
            var vertexFunc = new RenderVertexData(this);
            float[,] vertexData = Microsoft.FSharp.Collections.Array2DModule.Initialize<float>(ElementCount, 5, vertexFunc);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
            System.Runtime.InteropServices.GCHandle pinned = System.Runtime.InteropServices.GCHandle.Alloc(vertexData, System.Runtime.InteropServices.GCHandleType.Pinned);
            // Address of the pinned array; the garbage collector cannot move the array while the
            // handle is held.
            GL.InterleavedArrays(InterleavedArrayFormat.T2fV3f, 0, pinned.AddrOfPinnedObject());
            if (TexID > 0)
            {
                GL.Enable(EnableCap.Texture2D);
                GL.BindTexture(TextureTarget.Texture2D, TexID);
            }
            // The index array, the same identity sequence over all rows as in CreateVBO, is passed
            // from client memory here.
            GL.DrawElements<int>(BeginMode.Triangles, ElementCount, DrawElementsType.UnsignedInt, Operators.CreateSequence<int>(Operators.OperatorIntrinsics.RangeInt32(0, 1, ElementCount - 1)).ToArray<int>());
            // Freeing the handle after the draw lets the collector move or reclaim the array
            // again.
            pinned.Free();

        }
    }

    [Serializable]
    internal partial class VboVertexData : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<int, int, float>
    {
        /// <summary>
        /// Mesh whose faces and vertices Invoke reads while CreateVBO fills its vertex array.
        /// </summary>
        public Md5File.Md5Mesh @this;

        internal VboVertexData(Md5File.Md5Mesh @this)
        {
            this.@this = @this;
        }

        /// <summary>
        /// Maps a row and column of the vertex array to one float. Example: row 7 is face 2, corner
        /// 1, and column 3 is that vertex's y position.
        /// </summary>
        public override float Invoke(int i, int j)
        {
            Tuple<int, int> faceCorner = Tuple.Create(i / 3, i % 3);
            int corner = faceCorner.Item2;
            int face = faceCorner.Item1;
            return this.@this.Verts[this.@this.Faces[face].VertorIndexs[corner]].DataArray[j];
        }
    }

    [Serializable]
    internal partial class RenderVertexData : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<int, int, float>
    {
        /// <summary>
        /// Mesh whose faces and freshly skinned vertices Invoke reads while Render fills its array.
        /// </summary>
        public Md5File.Md5Mesh @this;

        internal RenderVertexData(Md5File.Md5Mesh @this)
        {
            this.@this = @this;
        }

        /// <summary>
        /// Uses the same mapping as VboVertexData, but for Render, where it runs on every call.
        /// </summary>
        public override float Invoke(int i, int j)
        {
            Tuple<int, int> faceCorner = Tuple.Create(i / 3, i % 3);
            int corner = faceCorner.Item2;
            int face = faceCorner.Item1;
            return this.@this.Verts[this.@this.Faces[face].VertorIndexs[corner]].DataArray[j];
        }
    }

    /// <summary>
    /// One hierarchy entry of the animation: which base-frame pose a joint starts from, its parent,
    /// and where its animated values sit in each frame.
    /// </summary>
    [Serializable]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class Md5JointInfo
    {
        internal string name;
        
        internal int index;
        
        internal int parentIndex;
        
        /// <summary>
        /// Bit k set means component k (0 to 2 for position x, y, z; 3 to 5 for quaternion x, y, z)
        /// comes from the frame's values instead of the base frame.
        /// </summary>
        internal int flags;
        
        /// <summary>
        /// Offset in Md5Frame.Points of this joint's first animated value.
        /// </summary>
        internal int startIndex;
        
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
        
        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }
        
        public int ParentIndex
        {
            get
            {
                return parentIndex;
            }
            set
            {
                parentIndex = value;
            }
        }
        
        public int Flags
        {
            get
            {
                return flags;
            }
            set
            {
                flags = value;
            }
        }
        
        public int StartIndex
        {
            get
            {
                return startIndex;
            }
            set
            {
                startIndex = value;
            }
        }
        
        /// <summary>
        /// The tokens are name, parent, flags and start index. Example: "hip" 0 63 6 with ind 1
        /// gives parent 0, all six components animated, values starting at Points[6], and Index 1,
        /// which CreateFrameSkeleton uses to pick the base-frame pose.
        /// </summary>
        public Md5JointInfo SetValue(string line, int ind)
        {
            string[] strArray = Md5File.getLineData(line);
            Name = strArray[0];
            ParentIndex = Md5File.getInt(strArray[1]);
            Index = ind;
            Flags = Md5File.getInt(strArray[2]);
            StartIndex = Md5File.getInt(strArray[3]);
            return this;
        }
    }

    /// <summary>
    /// Default pose for each joint, used for any component a frame does not supply; a pose's
    /// position in the lists matches the joint's place in the hierarchy.
    /// </summary>
    [Serializable]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class Md5BaseFrame
    {
        internal int index;
        
        internal List<Vector3> positions = new List<Vector3>();
        
        internal List<Quaternion> quats = new List<Quaternion>();
        
        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }
        
        public List<Vector3> Positions
        {
            get
            {
                return positions;
            }
            set
            {
                positions = value;
            }
        }
        
        public List<Quaternion> Quats
        {
            get
            {
                return quats;
            }
            set
            {
                quats = value;
            }
        }
        
        /// <summary>
        /// Each call appends one pose, so lines must arrive in hierarchy order. The line has no
        /// keyword, so x, y, z, qx, qy, qz are tokens 0 to 5; for example ( 1 2 3 ) ( 0 0 0.6 )
        /// gives position (1,2,3) and quaternion (0,0,0.6,-0.8).
        /// </summary>
        public void SetValue(string line)
        {
            string[] strArray = Md5File.getLineData(line);
            Tuple<Vector3, Quaternion> pose;
            var parse = new BaseFrameFloatParser();
            Tuple<float, float, float, float, float, float> tuple = Tuple.Create(parse.Invoke(strArray[0]), parse.Invoke(strArray[1]), parse.Invoke(strArray[2]), parse.Invoke(strArray[3]), parse.Invoke(strArray[4]), parse.Invoke(strArray[5]));
            float z = tuple.Item3;
            float y = tuple.Item2;
            float x = tuple.Item1;
            float qz = tuple.Item6;
            float qy = tuple.Item5;
            float qx = tuple.Item4;
            float qw = Md5File.getw(qx, qy, qz);
            pose = Tuple.Create(new Vector3(x, y, z), new Quaternion(qx, qy, qz, qw));
            Quaternion quat = pose.Item2;
            Vector3 position = pose.Item1;
            Positions.Add(position);
            Quats.Add(quat);
        }
    }

    [Serializable]
    internal class BaseFrameFloatParser : Microsoft.FSharp.Core.FSharpFunc<string, float>
    {
        
        internal BaseFrameFloatParser() : 
                base()
        {
        }
        
        public override float Invoke(string str)
        {
            return Md5File.getFloat(str);
        }
    }

    /// <summary>
    /// Animated values of one frame as a flat list; each joint finds its values through StartIndex
    /// and Flags.
    /// </summary>
    [Serializable]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class Md5Frame
    {
        /// <summary>
        /// Number from the frame header; playback selects frames by list position instead.
        /// </summary>
        internal int index;
        
        internal List<float> points = new List<float>();
        
        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }
        
        public List<float> Points
        {
            get
            {
                return points;
            }
            set
            {
                points = value;
            }
        }
        
        /// <summary>
        /// Every numeric token of the line is appended, so a frame written over several lines still
        /// forms one sequence in file order; a token that is not a number adds a 0 at that
        /// position.
        /// </summary>
        public void SetValue(string line)
        {
            string[] values = Md5File.getLineData(line);
            Microsoft.FSharp.Core.FSharpFunc<string, float> parse = new FrameFloatParser();
            float[] framePoints = Microsoft.FSharp.Collections.ArrayModule.Map<string, float>(parse, values);
            Points.AddRange(framePoints);
        }
    }

    [Serializable]
    internal class FrameFloatParser : Microsoft.FSharp.Core.FSharpFunc<string, float>
    {
        
        internal FrameFloatParser() : 
                base()
        {
        }
        
        public override float Invoke(string p)
        {
            return Md5File.getFloat(p);
        }
    }

    /// <summary>
    /// A joint's pose in one frame after CreateFrameSkeleton has combined it with its parents, so
    /// Position and Quat are in model space.
    /// </summary>
    [Serializable]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class Md5SkeletonJoin
    {
        internal int parentIndex;
        
        internal Vector3 position;
            
        internal Quaternion quat;
            
        public int ParentIndex
        {
            get
            {
                return parentIndex;
            }
            set
            {
                parentIndex = value;
            }
        }
        
        public Vector3 Position
        {
            get
            {
                return position;
            }
            set
            {
                position = value;
            }
        }
        
        public Quaternion Quat
        {
            get
            {
                return quat;
            }
            set
            {
                quat = value;
            }
        }
    }

    /// <summary>
    /// Animation state: the parsed hierarchy, base pose, bounds and frames, the per-frame skeletons
    /// derived from them, and the playback clock.
    /// </summary>
    [Serializable]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class Md5Animation
    {
        /// <summary>
        /// Playback time; multiplied by FrameRate it gives a fractional frame number.
        /// </summary>
        internal float currentTime = 0f;
        
        /// <summary>
        /// Frames per time unit, from the frameRate line; it also sets the clip length that
        /// CurrentTime wraps at.
        /// </summary>
        internal float frameRate;
        
        internal List<Md5JointInfo> jointInfos = new List<Md5JointInfo>();
        
        /// <summary>
        /// One min and max corner pair per bounds line, in file order.
        /// </summary>
        internal List<Tuple<Vector3, Vector3>> bounds = new List<Tuple<Vector3, Vector3>>();
        
        internal List<Md5Frame> frames = new List<Md5Frame>();
        
        internal Md5BaseFrame baseFrame = new Md5BaseFrame();
        
        /// <summary>
        /// One joint list per entry of Frames, in the same order, each holding the joints in
        /// hierarchy order; CreateFrameSkeleton fills it.
        /// </summary>
        internal List<List<Md5SkeletonJoin>> frameSkeletonList = new List<List<Md5SkeletonJoin>>();
        
        public float FrameRate
        {
            get
            {
                return frameRate;
            }
            set
            {
                frameRate = value;
            }
        }
        
        public List<Md5JointInfo> JointInfos
        {
            get
            {
                return jointInfos;
            }
            set
            {
                jointInfos = value;
            }
        }
        
        public List<Tuple<Vector3, Vector3>> Bounds
        {
            get
            {
                return bounds;
            }
            set
            {
                bounds = value;
            }
        }
        
        public List<Md5Frame> Frames
        {
            get
            {
                return frames;
            }
            set
            {
                frames = value;
            }
        }
        
        public Md5BaseFrame BaseFrame
        {
            get
            {
                return baseFrame;
            }
            set
            {
                baseFrame = value;
            }
        }
        
        public List<List<Md5SkeletonJoin>> FrameSkeletonList
        {
            get
            {
                return frameSkeletonList;
            }
            set
            {
                frameSkeletonList = value;
            }
        }
        
        /// <summary>
        /// Needs JointInfos, BaseFrame and Frames already loaded. Each call appends one skeleton
        /// per frame after any skeletons already present, and the finally blocks dispose the
        /// enumerators even if a lookup throws.
        /// </summary>
        public void CreateFrameSkeleton()
        {
            List<Md5File.Md5Frame> md5Frames = Frames;
            List<Md5File.Md5Frame>.Enumerator frameEnumerator = md5Frames.GetEnumerator();
            try
            {
                while (frameEnumerator.MoveNext())
                {
                    Md5File.Md5Frame frame = frameEnumerator.Current;
                    List<Md5File.Md5SkeletonJoin> md5SkeletonJoins = new List<Md5SkeletonJoin>();
                    List<Md5File.Md5JointInfo> md5JointInfos = JointInfos;
                    List<Md5File.Md5JointInfo>.Enumerator jointEnumerator = md5JointInfos.GetEnumerator();
                    try
                    {
                        while (jointEnumerator.MoveNext())
                        {
                            Md5File.Md5JointInfo jointInfo = jointEnumerator.Current;
                            Md5File.Md5SkeletonJoin md5SkeletonJoin = new Md5SkeletonJoin();
                            md5SkeletonJoins.Add(md5SkeletonJoin);
                            md5SkeletonJoin.ParentIndex = jointInfo.ParentIndex;
                            // Start from the base pose chosen by the joint's position in the
                            // hierarchy.
                            Vector3 position = BaseFrame.Positions[jointInfo.Index];
                            Quaternion quat = BaseFrame.Quats[jointInfo.Index];
                            var frameComponent = new FrameComponent(frame, jointInfo, position, quat);
                            // Components 0 to 5 are x, y, z, qx, qy, qz, each taken from the frame
                            // when its flag bit is set and from the base pose otherwise.
                            var numbers = Tuple.Create(frameComponent.Invoke(0), frameComponent.Invoke(1), frameComponent.Invoke(2), frameComponent.Invoke(3), frameComponent.Invoke(4), frameComponent.Invoke(5));
                            float z = numbers.Item3;
                            float y = numbers.Item2;
                            float x = numbers.Item1;
                            float qz = numbers.Item6;
                            float qy = numbers.Item5;
                            float qx = numbers.Item4;
                            // w is derived again because frames store only three quaternion
                            // components.
                            float qw = Md5File.getw(qx, qy, qz);
                            var pose = Tuple.Create(new Vector3(x, y, z), new Quaternion(qx, qy, qz, qw));
                            var q = pose.Item2;
                            var vt = pose.Item1;
                            md5SkeletonJoin.Position = vt;
                            md5SkeletonJoin.Quat = q;
                            // Parents are looked up among joints already built for this frame, so
                            // each parent must come before its child in the hierarchy. A negative
                            // parent marks a root, which keeps its local pose.
                            if (md5SkeletonJoin.ParentIndex >= 0)
                            {
                                var parentJoint = md5SkeletonJoins[md5SkeletonJoin.ParentIndex];
                                // The child offset is rotated into the parent's frame, then moved
                                // by the parent's position. Example: a parent at (1,0,0) turned 90
                                // degrees about z puts a child offset of (1,0,0) at (1,1,0).
                                Vector3 rotPos = Vector3.Transform(vt, parentJoint.Quat);
                                md5SkeletonJoin.Position = parentJoint.Position + rotPos;
                                // Orientation composes the parent's rotation with the child's;
                                // normalising keeps float drift from growing down long chains.
                                md5SkeletonJoin.Quat =Quaternion.Normalize( parentJoint.Quat * md5SkeletonJoin.Quat);
                            }
                        }
                    }
                    finally
                    {
                        jointEnumerator.Dispose();
                    }
                    FrameSkeletonList.Add(md5SkeletonJoins);
                }
            }
            finally
            {
                frameEnumerator.Dispose();
            }
        }

        public float CurrentTime
        { 
            get
            {
                // Reading past the clip length resets the stored time to 0, not to the remainder.
                // Example: 24 frames at rate 24 give a length of 1, so a time of 1.05 reads as 0.
                if(currentTime >= Frames.Count / FrameRate)
                {
                    currentTime = 0f;
                }
                return currentTime;
            }
            set
            {
                currentTime = value;
            }
        }

        public List<Md5Joint> GetCurrentFrameSkeleton()
        {
            
            // Example: time 0.99 at rate 24 gives 23.76, so frame0Index is 23 and the blend is
            // 0.76.
            float dframe = CurrentTime * FrameRate;
            Tuple<int, float> framePosition = Tuple.Create(((int)Math.Floor(dframe)), dframe - ((float)Math.Floor(dframe)));
            float blend = framePosition.Item2;
            int frame0Index = framePosition.Item1;
            int frame1Index;
            // The last frame blends toward frame 0 so that playback loops; with 24 frames, frame
            // 23 pairs with frame 0.
            if (frame0Index < (Frames.Count - 1))
            {
                frame1Index = frame0Index + 1;
            }
            else
            {
                frame1Index = 0;
            }
            // These indices are list positions in FrameSkeletonList, not the numbers from the
            // frame headers; CreateFrameSkeleton must have run first.
            Tuple<List<Md5SkeletonJoin>, List<Md5SkeletonJoin>> framePair = Tuple.Create(FrameSkeletonList[frame0Index], FrameSkeletonList[frame1Index]);
            List<Md5SkeletonJoin> frame1 = framePair.Item2;
            List<Md5SkeletonJoin> frame0 = framePair.Item1;
            List<Md5Joint> result = new List<Md5Joint>();
            // One output joint per hierarchy entry; with no entries the range is empty and an
            // empty list is returned.
            int[] jointinds = Operators.CreateSequence<int>(Operators.OperatorIntrinsics.RangeInt32(0, 1, JointInfos.Count - 1)).ToArray<int>();
            for (int indexInd = 0; indexInd < jointinds.Length; indexInd++)
            {
                int i = jointinds[indexInd];
                // Position is interpolated linearly and orientation spherically, both by the same
                // blend.
                Vector3 position = Vector3.Lerp(frame0[i].Position, frame1[i].Position, blend);
                Quaternion quat = Quaternion.Slerp(frame0[i].Quat, frame1[i].Quat, blend);
                // Only Index, Position and Quat are set; the poses are already in model space, so
                // skinning needs no parent.
                result.Add(new Md5Joint()
                {
                    Index = i,
                    Position = position,
                    Quat = quat
                });
            }
            return result;
            
        }
    }

    /// <summary>
    /// Chooses one pose component for a joint in a frame: the frame's value when the joint's flag
    /// bit for that component is set, and the base pose value otherwise.
    /// </summary>
    [Serializable]
    internal class FrameComponent : Microsoft.FSharp.Core.FSharpFunc<int, float>
    {
        public Md5File.Md5Frame frame;
            
        public Md5File.Md5JointInfo jointInfo;
            
        public Vector3 position;
            
        public Quaternion quat;
            
        internal FrameComponent(Md5File.Md5Frame frame, Md5File.Md5JointInfo jointInfo, Vector3 position, Quaternion quat) : 
                base()
        {
            this.frame = frame;
            this.jointInfo = jointInfo;
            this.position = position;
            this.quat = quat;
        }
        
        /// <summary>
        /// Animated values are stored in component order and only for set bits, so the offset is
        /// StartIndex plus the number of set bits below index. Example: with Flags 40 (bits 3 and
        /// 5), index 3 reads Points[StartIndex], index 5 reads Points[StartIndex + 1], and index 4
        /// falls back to quat.Y.
        /// </summary>
        public override float Invoke(int index)
        {
            // flag is 2 to the power index, the single bit for this component.
            int flag = (int)Math.Pow(2, index);
            if ((jointInfo.Flags & flag) == flag)
            {
                return frame.Points[jointInfo.StartIndex + Enumerable.Range(0, index).Count(bit => (jointInfo.Flags & (1 << bit)) != 0)];
            }
            switch (index)
            {
                case 0:
                    {
                        return position.X;
                    }
                case 1:
                    {
                        return position.Y;
                    }
                case 2:
                    {
                        return position.Z;
                    }
                case 3:
                    {
                        return quat.X;
                    }
                case 4:
                    {
                        return quat.Y;
                    }
                case 5:
                    {
                        return quat.Z;
                    }
                // Reached only for an index outside 0 to 5; CreateFrameSkeleton asks only for 0 to
                // 5.
                default:
                    {
                        return quat.W;
                    }
            }
        }
    }

    /// <summary>
    /// Owns the bind-pose joints, meshes and animation of one model, and runs loading, buffer
    /// creation and drawing over every mesh.
    /// </summary>
    [Serializable]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class Md5Model : Common.ModelCommon
    {
            
        /// <summary>
        /// Path of the mesh file; its folder is also the base for the shader and animation paths.
        /// </summary>
        internal string fileName;
            
        /// <summary>
        /// None when no animation name was given, in which case LoadModel skips the animation file.
        /// </summary>
        internal FSharpOption<string> animName;
            
        internal int vbo;
            
        internal int ebo;
            
        /// <summary>
        /// Bind-pose joints in file order; CreateVBO resolves each weight's JointIndex against
        /// their positions in this list.
        /// </summary>
        internal List<Md5Joint> joints;
            
        internal List<Md5Mesh> meshs;
        
        internal Md5Animation animation;

        /// <summary>
        /// animName, when given, is resolved beside the mesh file.
        /// </summary>
        public Md5Model(string fileName, string animName = null)
        {
            this.fileName = fileName;
            // OfObj maps a null name to None.
            this.animName = OptionModule.OfObj(animName);
            joints = new List<Md5Joint>();
            meshs = new List<Md5Mesh>();
            animation = new Md5Animation();
        }
        
        public List<Md5Joint> Joints
        {
            get
            {
                return joints;
            }
            set
            {
                joints = value;
            }
        }
        
        public List<Md5Mesh> Meshs
        {
            get
            {
                return meshs;
            }
            set
            {
                meshs = value;
            }
        }
        
        public Md5Animation Animation
        {
            get
            {
                return animation;
            }
            set
            {
                animation = value;
            }
        }
        
        /// <summary>
        /// Forwards to the animation, so the wrap-around in Md5Animation.CurrentTime applies.
        /// </summary>
        public float CurrentTime
        {
            get
            {
                return Animation.CurrentTime;
            }
            set
            {
                Animation.CurrentTime = value;
            }
        }
        
        
        /// <summary>
        /// Reads the mesh file and, when an animation name was given, the animation file. Lines are
        /// classified by a case-insensitive prefix after leading spaces and tabs; a keyword that
        /// opens a block makes the loop read the following lines until the closing brace. Lines it
        /// does not recognise are printed to standard output.
        /// </summary>
        public void LoadModel()
        {
            var md5Filter = new LineStartsWith();
            using System.IO.StreamReader modelReader = new System.IO.StreamReader(fileName);
            while (!modelReader.EndOfStream)
            {
                string line = modelReader.ReadLine();
                // This is a prefix test, so numJoints 10 does not match but any line beginning
                // with joints does.
                bool isJoints = md5Filter.Invoke("joints").Invoke(line);
                if (isJoints)
                {
                    bool inJoints = true;
                    while (inJoints)
                    {
                        string jointLine = modelReader.ReadLine();
                        // The block ends at the first line that contains a closing brace, and that
                        // line is not parsed.
                        inJoints = !jointLine.Contains("}");
                        if (!inJoints)
                            continue;
                        // The running count is the position the joint will take in the list.
                        Joints.Add(new Md5Joint().SetValue(jointLine, Joints.Count));
                    }
                }
                else
                {
                    bool isMesh = md5Filter.Invoke("mesh").Invoke(line);
                    if (isMesh)
                    {
                        bool inMesh = true;
                        // The mesh is added to the list before its lines are read and is filled in
                        // place.
                        var mesh = new Md5Mesh();
                        Meshs.Add(mesh);
                        while (inMesh)
                        {
                            string meshLine = modelReader.ReadLine();
                            bool isShader = md5Filter.Invoke("shader").Invoke(meshLine);
                            if (isShader)
                            {
                                string directory = Path.GetDirectoryName(fileName);
                                // Example: shader "body.tga" tokenises to shader, body.tga, and
                                // the second token is joined to the mesh file's folder.
                                string shaderFile = Md5File.getLineData(meshLine)[1];
                                mesh.ShaderPath = Path.Combine(directory, shaderFile);
                            }
                            else
                            {
                                // numverts, numtris and numweights start with num, so they match
                                // none of these prefixes and reach the print branch below.
                                bool isVert = md5Filter.Invoke("vert").Invoke(meshLine);
                                if (isVert)
                                    mesh.Verts.Add(new Md5Vert().SetValue(meshLine));
                                else
                                {
                                    bool isTri = md5Filter.Invoke("tri").Invoke(meshLine);
                                    if (isTri)
                                        mesh.Faces.Add(new Md5Tri().SetValue(meshLine));
                                    else
                                    {
                                        bool isWeight = md5Filter.Invoke("weight").Invoke(meshLine);
                                        if (isWeight)
                                            mesh.Weights.Add(new Md5Weight().SetValue(meshLine));
                                        else
                                        {
                                            // Only a line that starts with a closing brace, after
                                            // trimming, ends the mesh block.
                                            bool isEnd = md5Filter.Invoke("}").Invoke(meshLine);
                                            if (isEnd)
                                                inMesh = false;
                                            else
                                            {
                                                Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> printLine =
                                                    Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatLine<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>>(
                                                     new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>,
                                                      System.IO.TextWriter,
                                                      Microsoft.FSharp.Core.Unit,
                                                      Microsoft.FSharp.Core.Unit, string>("%s"));
                                                // The printed text is the unrecognised mesh line.
                                                string message = string.Concat("---------", meshLine);
                                                printLine.Invoke(message);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> printLine =
                            Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatLine<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>>(
                             new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>,
                              System.IO.TextWriter,
                              Microsoft.FSharp.Core.Unit,
                              Microsoft.FSharp.Core.Unit, string>("%s"));
                        // Top-level lines outside any block, such as numJoints lines, are echoed
                        // unchanged.
                        string message = line;
                        printLine.Invoke(message);
                    }
                }
            }
            modelReader.Close();
            // Everything below runs only when an animation name was given.
            if (FSharpOption<string>.get_IsSome(animName))
            {
                // The animation name is resolved against the mesh file's folder, not the working
                // directory.
                string animPath = Path.Combine(Path.GetDirectoryName(this.fileName), this.animName.Value);
                using var animReader = new StreamReader(animPath);
                while (!animReader.EndOfStream)
                {
                    string animLine = animReader.ReadLine();
                    // frameRate must be tested before frame, because frameRate 24 also starts with
                    // frame and would otherwise open a frame block.
                    bool isFrameRate = md5Filter.Invoke("frameRate").Invoke(animLine);
                    if (isFrameRate)
                        Animation.FrameRate = Md5File.getFloat(Md5File.getLineData(animLine)[1]);
                    else
                    {
                        bool isHierarchy = md5Filter.Invoke("hierarchy").Invoke(animLine);
                        if (isHierarchy)
                        {
                            bool inHierarchy = true;
                            while (inHierarchy)
                            {
                                string hierarchyLine = animReader.ReadLine();
                                inHierarchy = !hierarchyLine.Contains("}");
                                if (!inHierarchy)
                                    continue;
                                // Hierarchy order sets each JointInfo.Index, which picks that
                                // joint's base-frame pose.
                                Animation.JointInfos.Add(new Md5JointInfo().SetValue(hierarchyLine, Animation.JointInfos.Count));
                            }
                        }
                        else
                        {
                            bool isBounds = md5Filter.Invoke("bounds").Invoke(animLine);
                            if (isBounds)
                            {
                                bool inBounds = true;
                                while (inBounds)
                                {
                                    string boundsLine = animReader.ReadLine();
                                    inBounds = !boundsLine.Contains("}");
                                    if (!inBounds)
                                        continue;
                                    string[] boundsData = Md5File.getLineData(boundsLine);
                                    // With the parentheses dropped, the six numbers are min x, y,
                                    // z followed by max x, y, z.
                                    Tuple<float, float, float, float, float, float> boundsValues = Tuple.Create(Md5File.getFloat(boundsData[0]), Md5File.getFloat(boundsData[1]), Md5File.getFloat(boundsData[2]), Md5File.getFloat(boundsData[3]), Md5File.getFloat(boundsData[4]), Md5File.getFloat(boundsData[5]));
                                    float maxZ = boundsValues.Item6;
                                    float maxY = boundsValues.Item5;
                                    float maxX = boundsValues.Item4;
                                    float minZ = boundsValues.Item3;
                                    float minY = boundsValues.Item2;
                                    float minX = boundsValues.Item1;
                                    Animation.Bounds.Add(Tuple.Create(new OpenTK.Vector3(minX, minY, minZ), new OpenTK.Vector3(maxX, maxY, maxZ)));
                                }
                            }
                            else
                            {
                                bool isBaseFrame = md5Filter.Invoke("baseframe").Invoke(animLine);
                                if (isBaseFrame)
                                {
                                    bool inBaseFrame = true;
                                    Md5File.Md5BaseFrame baseFrame = Animation.BaseFrame;
                                    while (inBaseFrame)
                                    {
                                        string baseFrameLine = animReader.ReadLine();
                                        inBaseFrame = !baseFrameLine.Contains("}");
                                        if (!inBaseFrame)
                                            continue;
                                        // Every base-frame line appends to the one BaseFrame, in
                                        // hierarchy order.
                                        baseFrame.SetValue(baseFrameLine);
                                    }
                                }
                                else
                                {
                                    bool isFrame = md5Filter.Invoke("frame").Invoke(animLine);
                                    if (isFrame)
                                    {
                                        bool inFrame = true;
                                        var frame = new Md5File.Md5Frame();
                                        // The header frame 3 { tokenises to frame, 3, {, so token
                                        // 1 is the frame number.
                                        frame.Index = Md5File.getInt(Md5File.getLineData(animLine)[1]);
                                        // Frames are kept in file order; playback uses list
                                        // position, not the header number.
                                        Animation.Frames.Add(frame);
                                        while (inFrame)
                                        {
                                            string frameLine = animReader.ReadLine();
                                            inFrame = !frameLine.Contains("}");
                                            if (!inFrame)
                                                continue;
                                            frame.SetValue(frameLine);
                                        }
                                    }
                                    else
                                    {
                                        Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> printLine =
                                            Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatLine<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>>(
                                             new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit>,
                                              System.IO.TextWriter,
                                              Microsoft.FSharp.Core.Unit,
                                              Microsoft.FSharp.Core.Unit, string>("%s"));
                                        string message = animLine;
                                        printLine.Invoke(message);
                                    }
                                }
                            }
                        }
                    }
                }
                animReader.Close();
                // Joint poses for every frame are built once, after the whole file is read,
                // because they need the hierarchy, the base frame and all frames.
                Animation.CreateFrameSkeleton();
                // Textures are loaded here for meshes that have none yet; without an animation
                // this step does not run, and only Md5Mesh.CreateVBO loads textures.
                Meshs.ForEach(new System.Action<Md5Mesh>(new LoadMeshTexture().Invoke));

            }
            return;
            
        }

        /// <summary>
        /// Draws the bind-pose buffers. CreateVBO must run first; otherwise each mesh skips drawing
        /// because its buffer names are 0.
        /// </summary>
        public void DrawModel()
        {
            Meshs.ForEach(new System.Action<Md5Mesh>(new DrawMeshVbo().Invoke));
        }

        /// <summary>
        /// Poses the skeleton for the current time, skins every mesh with it, then draws each mesh
        /// from client memory. All meshes are skinned before any is drawn, and every call repeats
        /// the skinning.
        /// </summary>
        public void Render()
        {
            List<Md5File.Md5Joint> jointList = Animation.GetCurrentFrameSkeleton();
            Meshs.ForEach(new System.Action<Md5File.Md5Mesh>(new SkinMesh(jointList).Invoke));
            Meshs.ForEach(new System.Action<Md5File.Md5Mesh>(new RenderMesh().Invoke));
            return;
        }
        
        /// <summary>
        /// Bind-pose skinning must come first, because vertex positions start at zero and
        /// CreateMeshVbo copies whatever positions the vertices hold into the buffers.
        /// </summary>
        public void CreateVBO()
        {
            Meshs.ForEach(new System.Action<Md5Mesh>(new BindPoseMesh(this).Invoke));
            Meshs.ForEach(new System.Action<Md5Mesh>(new CreateMeshVbo().Invoke));
            return;
        }
    }

    /// <summary>
    /// Case-insensitive prefix test used by LoadModel; calling Invoke with one argument returns a
    /// function of the line, which is how LoadModel applies it.
    /// </summary>
    [Serializable]
    internal class LineStartsWith : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string, string, bool>
    {
        
        internal LineStartsWith()
        {
        }
        
        /// <summary>
        /// The first argument is the expected start of the line. Example: with vert, a line of a
        /// tab followed by VERT 0 ( 0 0 ) 0 1 matches, while numverts 4 does not.
        /// </summary>
        public override bool Invoke(string suffix, string s)
        {
            return s.TrimStart(new char[] { ' ', '\t' }).StartsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }
    }

    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    [System.Runtime.CompilerServices.SpecialName]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed class LoadMeshTexture
    {
        
        public LoadMeshTexture()
        {
        }
        
        /// <summary>
        /// Loads a texture only for a mesh that has none yet, and only when the path names an
        /// existing file.
        /// </summary>
        internal void Invoke(Md5File.Md5Mesh obj)
        {
            if(obj.TexID == 0 && System.IO.File.Exists( obj.ShaderPath))
                obj.TexID = Common.TexTure.Load(obj.ShaderPath);
            return;
        }
    }
    
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    [System.Runtime.CompilerServices.SpecialName]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed class DrawMeshVbo
    {
        
        public DrawMeshVbo()
        {
        }
        
        /// <summary>
        /// Wraps Md5Mesh.DrawVBO as a per-mesh action for List.ForEach.
        /// </summary>
        internal void Invoke(Md5File.Md5Mesh obj)
        {
            obj.DrawVBO();
        }
    }

    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    [System.Runtime.CompilerServices.SpecialName]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed partial class SkinVertex
    {
        /// <summary>
        /// Joints looked up by each weight's JointIndex, either the bind pose or the interpolated
        /// current pose.
        /// </summary>
        public List<Md5File.Md5Joint> joints;

        /// <summary>
        /// Mesh whose Weights list the vertex's WeightStart and WeightCount point into.
        /// </summary>
        public Md5File.Md5Mesh mesh;
        
        public SkinVertex(List<Md5File.Md5Joint> joints, Md5File.Md5Mesh mesh)
        {
            this.joints = joints;
            this.mesh = mesh;
        }

        /// <summary>
        /// Places the vertex at the bias-weighted sum, over its weights, of each joint's position
        /// plus the weight's offset turned by the joint's rotation.
        /// </summary>
        internal void Invoke(Md5File.Md5Vert obj)
        {
            // Because the sum starts from zero, a vertex with no weights ends at the origin.
            Vector3 position = Vector3.Zero;
            for (int i = obj.WeightStart; i < obj.WeightStart + obj.WeightCount; i++)
            {
                Md5File.Md5Weight weight = mesh.Weights[i];
                Md5File.Md5Joint joint = joints[weight.JointIndex];
                // Biases are used as given, not renormalised. Example: bias 0.5 on a joint at
                // (0,0,0) with offset (1,0,0), plus bias 0.5 on a joint at (2,0,0) with offset
                // (0,0,0), both unrotated, gives (1.5,0,0).
                position += (joint.Position + Vector3.Transform(weight.Position, joint.Quat)) * weight.Bias;
            }
            obj.Position = position;
        }
    }

    /// <summary>
    /// Skins a vertex with the mesh file's own joints, the bind pose.
    /// </summary>
    [Serializable]
    internal sealed class BindPoseVertex
    {
        public Md5Model model;

        public Md5Mesh mesh;

        public BindPoseVertex(Md5Model model, Md5Mesh mesh)
        {
            this.model = model;
            this.mesh = mesh;
        }

        /// <summary>
        /// Builds a SkinVertex for this vertex from the model's joints as they are when the call
        /// runs.
        /// </summary>
        internal void Invoke(Md5Vert obj)
        {
            new SkinVertex(model.Joints, mesh).Invoke(obj);
        }
    }

    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    [System.Runtime.CompilerServices.SpecialName]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed class SkinMesh
    {
        public List<Md5File.Md5Joint> joints;
        
        public SkinMesh(List<Md5File.Md5Joint> joints)
        {
            this.joints = joints;
        }
        
        /// <summary>
        /// A new SkinVertex is made for each mesh because the weight list belongs to the mesh,
        /// while all meshes share the same joint list.
        /// </summary>
        internal void Invoke(Md5File.Md5Mesh obj)
        {
            obj.Verts.ForEach(new System.Action<Md5File.Md5Vert>(new SkinVertex(joints, (obj)).Invoke));
        }
    }

    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    [System.Runtime.CompilerServices.SpecialName]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed class RenderMesh
    {
        
        public RenderMesh()
        {
        }
        
        /// <summary>
        /// Per-mesh action for the draw pass of Md5Model.Render.
        /// </summary>
        internal void Invoke(Md5File.Md5Mesh obj)
        {
            obj.Render();
        }
    }

    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    [System.Runtime.CompilerServices.SpecialName]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed partial class BindPoseMesh
    {
        public Md5Model @this;

        public BindPoseMesh(Md5Model model)
        {
            this.@this = model;
        }

        /// <summary>
        /// Skins every vertex of the mesh with the model's bind-pose joints.
        /// </summary>
        internal void Invoke(Md5Mesh obj)
        {
            obj.Verts.ForEach(new System.Action<Md5Vert>(new BindPoseVertex(this.@this, (obj)).Invoke));
        }
    }

    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    [System.Runtime.CompilerServices.SpecialName]
    [CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed class CreateMeshVbo
    {
        
        public CreateMeshVbo()
        {
        }
        
        /// <summary>
        /// Per-mesh action for the upload step of Md5Model.CreateVBO.
        /// </summary>
        internal void Invoke(Md5File.Md5Mesh obj)
        {
            obj.CreateVBO();
        }
    }
}
