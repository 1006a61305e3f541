/*
 * Loads an MD2 model from disk and draws it with OpenGL, feeding two consecutive animation frames
 * to the vertex shader at once. LoadModel marshals the fixed-size header into Md2Header. It then
 * seeks to each section's offset to read texture coordinates, triangles and frames, checking
 * counts against the file length and face indices against the header counts before keeping them.
 * Each Md2Frame holds a reference to its model and uses the model's Faces to build per-corner rows
 * of averaged normal and position, so CreateData needs LoadModel to have run first. Render lazily
 * creates the model's texture-coordinate and index buffers, picks a frame pair from CurrentFrame,
 * and binds both frames to separate attribute slots before drawing.
 */
using Common;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics.OpenGL;


namespace CgTest
{
    public static partial class Md2Read
    {
        /// <summary>
        /// Holds seventeen 32-bit integers, 68 bytes, which LoadModel fills by marshaling the first
        /// Marshal.SizeOf bytes of the file straight into this struct. Equality, ordering and
        /// hashing all walk the same field sequence returned by FieldValues.
        /// </summary>
        [global::System.Serializable]
        public struct Md2Header : IEquatable<Md2Header>, IStructuralEquatable, IComparable<Md2Header>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Declaration order is the byte order of the header as marshaled. Reordering,
            /// inserting or removing a field shifts which file bytes land in which field.
            /// </summary>
            internal System.Int32 magicValue;


            internal System.Int32 versionValue;


            internal System.Int32 skinWidthValue;


            internal System.Int32 skinHeightValue;


            internal System.Int32 frameSizeValue;


            internal System.Int32 numSkinsValue;


            /// <summary>
            /// Bounds every triangle vertex index in LoadModel and sets how many vertex records
            /// ReadFrame reads per frame.
            /// </summary>
            internal System.Int32 numVerticesValue;


            internal System.Int32 numTexCoordsValue;


            internal System.Int32 numTrianglesValue;


            internal System.Int32 numGlCommandsValue;


            internal System.Int32 numFramesValue;


            /// <summary>
            /// LoadModel seeks to offsetTexCoords, offsetTriangles and offsetFrames from the start
            /// of the file; the other offsets are not read in this code.
            /// </summary>
            internal System.Int32 offsetSkinsValue;


            internal System.Int32 offsetTexCoordsValue;


            internal System.Int32 offsetTrianglesValue;


            internal System.Int32 offsetFramesValue;


            internal System.Int32 offsetGlCommandsValue;


            internal System.Int32 offsetEndValue;


            public System.Int32 magic
            {
                get
                {
                    return magicValue;
                }
            }



            public System.Int32 version
            {
                get
                {
                    return versionValue;
                }
            }



            public System.Int32 skinWidth
            {
                get
                {
                    return skinWidthValue;
                }
            }



            public System.Int32 skinHeight
            {
                get
                {
                    return skinHeightValue;
                }
            }



            public System.Int32 frameSize
            {
                get
                {
                    return frameSizeValue;
                }
            }



            public System.Int32 numSkins
            {
                get
                {
                    return numSkinsValue;
                }
            }



            public System.Int32 numVertices
            {
                get
                {
                    return numVerticesValue;
                }
            }



            public System.Int32 numTexCoords
            {
                get
                {
                    return numTexCoordsValue;
                }
            }



            public System.Int32 numTriangles
            {
                get
                {
                    return numTrianglesValue;
                }
            }



            public System.Int32 numGlCommands
            {
                get
                {
                    return numGlCommandsValue;
                }
            }



            public System.Int32 numFrames
            {
                get
                {
                    return numFramesValue;
                }
            }



            public System.Int32 offsetSkins
            {
                get
                {
                    return offsetSkinsValue;
                }
            }



            public System.Int32 offsetTexCoords
            {
                get
                {
                    return offsetTexCoordsValue;
                }
            }



            public System.Int32 offsetTriangles
            {
                get
                {
                    return offsetTrianglesValue;
                }
            }



            public System.Int32 offsetFrames
            {
                get
                {
                    return offsetFramesValue;
                }
            }



            public System.Int32 offsetGlCommands
            {
                get
                {
                    return offsetGlCommandsValue;
                }
            }



            public System.Int32 offsetEnd
            {
                get
                {
                    return offsetEndValue;
                }
            }


            /// <summary>
            /// Returns the fields in declaration order. CompareTo, Equals and GetHashCode depend on
            /// this list, so a new field only takes part in them once it is added here.
            /// </summary>
            private int[] FieldValues()
            {
                return new int[]
                {
                    magicValue, versionValue, skinWidthValue, skinHeightValue, frameSizeValue,
                    numSkinsValue, numVerticesValue, numTexCoordsValue, numTrianglesValue, numGlCommandsValue,
                    numFramesValue, offsetSkinsValue, offsetTexCoordsValue, offsetTrianglesValue, offsetFramesValue,
                    offsetGlCommandsValue, offsetEndValue
                };
            }

            /// <summary>
            /// Compares lexicographically in field order and stops at the first difference. For
            /// example, with equal magic values and versions 7 and 8, the result is -1 and no later
            /// field is looked at.
            /// </summary>
            public int CompareTo(Md2Header obj)
            {
                int[] left = FieldValues();
                int[] right = obj.FieldValues();
                for (int k = 0; k < left.Length; k++)
                {
                    if (left[k] < right[k])
                    {
                        return -1;
                    }
                    if (left[k] > right[k])
                    {
                        return 1;
                    }
                }
                return 0;
            }

            /// <summary>
            /// The cast throws InvalidCastException for any other boxed type, and
            /// NullReferenceException for null.
            /// </summary>
            public int CompareTo(object obj)
            {
                return CompareTo((Md2Header)obj);
            }

            /// <summary>
            /// The comparer argument is ignored; the result is the same as the typed CompareTo.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                return CompareTo((Md2Header)obj);
            }

            /// <summary>
            /// The comparer argument is ignored. The hash folds the fields from offsetEnd back to
            /// magic, each step adding the constant and the field to a shifted mix of the running
            /// hash. Overflow wraps inside unchecked, so large offsets never throw.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int[] values = FieldValues();
                int hash = 0;
                unchecked
                {
                    for (int k = values.Length - 1; k >= 0; k--)
                    {
                        hash = -1640531527 + (values[k] + ((hash << 6) + (hash >> 2)));
                    }
                }
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Anything that is not a boxed Md2Header, null included, is unequal.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (!(obj is Md2Header))
                {
                    return false;
                }
                return Equals((Md2Header)obj);
            }

            /// <summary>
            /// Equal only when all seventeen fields match pairwise.
            /// </summary>
            public bool Equals(Md2Header obj)
            {
                int[] left = FieldValues();
                int[] right = obj.FieldValues();
                for (int k = 0; k < left.Length; k++)
                {
                    if (left[k] != right[k])
                    {
                        return false;
                    }
                }
                return true;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is Md2Header))
                {
                    return false;
                }
                return Equals((Md2Header)obj);
            }
        }





        [global::System.Serializable]
        public partial class Md2Frame
        {
            /// <summary>
            /// Back-reference to the owning model, whose Faces and ElementCount shape both the rows
            /// CreateData builds and the buffer size CreateVBO uploads.
            /// </summary>
            internal Md2Model md2Model;




            /// <summary>
            /// ElementCount rows by 6 columns: averaged normal X, Y, Z, then position X, Y, Z for
            /// one triangle corner.
            /// </summary>
            internal float[,] points;


            /// <summary>
            /// Zero until CreateVBO generates a buffer name, which also makes later CreateVBO calls
            /// do nothing.
            /// </summary>
            internal int vbo;

            /// <summary>
            /// One decoded position per model vertex, written by ReadFrame and indexed by the
            /// vertex indices in each face's Item1.
            /// </summary>
            internal global::OpenTK.Vector3[] vertices;


            internal string name;


            public global::OpenTK.Vector3[] Vectexs
            {
                get
                {
                    return vertices;
                }
            }

            public string Name
            {
                get
                {
                    return name;
                }
            }


            /// <summary>
            /// Accumulates a normal for every vertex from all faces that use it, then expands the
            /// faces into one row per corner. Faces shared by the model are indexed into this
            /// frame's own vertices, so each frame gets normals for its own pose.
            /// </summary>
            public void CreateData()
            {
                // Each slot is (face count, summed normal), starting at (0, zero) for every
                // vertex.
                Tuple<float, global::OpenTK.Vector3>[] normals = ArrayModule.Create<Tuple<float, global::OpenTK.Vector3>>(vertices.Length, new Tuple<float, global::OpenTK.Vector3>(0.0F, global::OpenTK.Vector3.Zero));
                md2Model.Faces.ForEach(delegate(Tuple<int[], int[]> obj)
                {
                    int[] tuple = obj.Item1;
                    // The face normal is the negated cross product of the two edges from corner 0
                    // and is not normalized. Its length is twice the face area, so larger faces
                    // weigh more in the sum.
                    global::OpenTK.Vector3 normal = vertices[tuple[1]] - vertices[tuple[0]];
                    global::OpenTK.Vector3 normal2 = vertices[tuple[2]] - vertices[tuple[0]];
                    global::OpenTK.Vector3 normal3 = -global::OpenTK.Vector3.Cross(normal, normal2);
                    int[] array = tuple;

                    if (array == null)
                    {
                        throw new ArgumentNullException("array");
                    }
                    int num = array.Length;
                    int num2 = 0;


                    int num3 = num - 1;
                    // Adds the face normal to each of the face's vertices, so a vertex shared by
                    // three faces ends with a count of 3.
                    if (num3 >= num2)
                    {

                        do
                        {
                            AddNormal(normals, normal3, array[num2]);
                            num2++;
                        }
                        while (num2 != num3 + 1);
                    }
                });
                // Row i stands for face i / 3, corner i % 3. For example, row 7 is face 2, corner
                // 1, and its vertex index is Faces[2].Item1[1].
                points = Array2DModule.InitializeBased<float>(0, 0, (int)md2Model.ElementCount, 6, FSharpFunc<int, FSharpFunc<int, float>>.FromConverter(delegate(int i)
                {
                    int face = i / 3;
                    int corner = i % 3;
                    int[] item = md2Model.Faces[face].Item1;

                    return FSharpFunc<int, float>.FromConverter(delegate(int j)
                    {
                        switch (j)
                        {
                            case 0:
                            case 1:
                            case 2:
                                {
                                    // Divides the summed normal by the number of faces that
                                    // touched the vertex; the result is an average that is not
                                    // rescaled to unit length. Every vertex reached through a face
                                    // here has a count of at least one.
                                    global::OpenTK.Vector3 vector = (normals[item[corner]].Item2 / normals[item[corner]].Item1);

                                    return (j != 0) ? ((j != 1) ? vector.Z : vector.Y) : vector.X;
                                }
                            case 3:
                            case 4:
                            case 5:
                                {
                                    global::OpenTK.Vector3 vector2 = vertices[item[corner]];

                                    return (j != 3) ? ((j != 4) ? vector2.Z : vector2.Y) : vector2.X;
                                }
                            default:
                                {
                                    // Unreachable for this array, since its six columns only ever
                                    // pass j from 0 to 5.
                                    throw new MatchFailureException("D:\\工程\\opentk\\1.0\\CgTest - 副本 (2)\\Md2Read.fs", 71, 18);
                                }
                        }
                    });
                }));
            }


            /// <summary>
            /// Creates and fills the buffer only on the first call, so Render can call it every
            /// frame. The data uploaded is whatever DataArray holds at that time.
            /// </summary>
            public void CreateVBO()
            {
                if (vbo == 0)
                {
                    int i;
                    GL.GenBuffers(1, out i);
                    vbo = i;
                    GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
                    // 4 bytes per float times 6 floats per corner; 100 triangles give 300 corners
                    // and 7200 bytes.
                    GL.BufferData<float>(BufferTarget.ArrayBuffer, new IntPtr(4 * md2Model.ElementCount * 6), DataArray, BufferUsageHint.StaticDraw);

                }
            }
        }


        /// <summary>
        /// Owns the loaded mesh data, the texture-coordinate and index buffers, and the animation
        /// position shared by all of its frames.
        /// </summary>
        [global::System.Serializable]
        public class Md2Model : ModelCommon
        {


            /// <summary>
            /// In F#, None is represented as null, so the null check in LoadModel means a texture
            /// name was given.
            /// </summary>
            internal FSharpOption<string> texureName;


            internal string fileName;


            /// <summary>
            /// Zero means not yet created; Render uses this to create the texture-coordinate buffer
            /// and the index buffer on first draw.
            /// </summary>
            internal int vbo;

            internal int ebo;


            internal Md2Header header;


            /// <summary>
            /// Per triangle: Item1 holds vertex indices, and Item2 holds texture-coordinate indices
            /// into TexCoords.
            /// </summary>
            internal List<Tuple<int[], int[]>> faces;


            /// <summary>
            /// Each pair is (s, t), already divided by the skin width and height.
            /// </summary>
            internal List<Tuple<float, float>> texCoords;


            internal List<Md2Frame> frames;


            internal int textureId;


            /// <summary>
            /// Fractional frame position; its whole part picks the first frame and its fraction is
            /// returned by FrameStep.
            /// </summary>
            internal float currentFrame;


            public Md2Header Header
            {
                get
                {
                    return header;
                }
                set
                {
                    header = value;
                }
            }


            public List<Tuple<int[], int[]>> Faces
            {
                get
                {
                    return faces;
                }
            }


            public List<Tuple<float, float>> TexCoords
            {
                get
                {
                    return texCoords;
                }
            }


            public List<Md2Frame> Frames
            {
                get
                {
                    return frames;
                }
            }


            public int texID
            {
                get
                {
                    return textureId;
                }
                set
                {
                    textureId = value;
                }
            }


            public float CurrentFrame
            {
                get
                {
                    return currentFrame;
                }
                set
                {
                    currentFrame = value;
                }
            }


            public int ElementCount
            {
                get
                {
                    // Three corners per triangle; every buffer and draw call in this file is sized
                    // by this number.
                    return Faces.Count * 3;
                }
            }


            public int TotalFrames
            {
                get
                {
                    return Frames.Count;
                }
            }


            /// <summary>
            /// Loads the texture first if one is named, then reads the header, texture coordinates,
            /// triangles and frames in that order. Each section is reached by seeking to its header
            /// offset, so the file order of sections does not matter. AddRange appends to whatever
            /// the lists already hold.
            /// </summary>
            public void LoadModel()
            {

                if (this.texureName != null)
                {
                    string directoryName = Path.GetDirectoryName(fileName);
                    // The texture path is taken relative to the model file's directory.
                    texID = Common.TexTure.Load(Path.Combine(directoryName, texureName.Value));
                }
                using FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                BinaryReader binaryReader = new BinaryReader(fileStream);
                // 68 bytes for the seventeen Int32 fields, read from the start of the file.
                int num = Marshal.SizeOf((object)Header);
                byte[] array = ArrayModule.Create<byte>(num, (byte)0);
                fileStream.Read(array, 0, array.Length);
                // The bytes go through unmanaged memory because PtrToStructure reads from a
                // pointer; the memory is freed right after the struct is built.
                IntPtr intPtr = Marshal.AllocHGlobal(num);
                Marshal.Copy(array, 0, intPtr, num);
                Header = (Md2Header)Marshal.PtrToStructure(intPtr, typeof(Md2Header));
                Marshal.FreeHGlobal(intPtr);
                long fileLength = fileStream.Length;
                fileStream.Seek(Header.offsetTexCoords, SeekOrigin.Begin);
                int count = Header.numTexCoords;
                if (count < 0)
                {
                    throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputMustBeNonNegativeString, "count");
                }
                // The count comes from the file, so it is checked against the bytes left after the
                // offset before an array of that size is allocated.
                CheckRecordCount(fileLength, Header.offsetTexCoords, count, 4L);
                Tuple<float, float>[] first;
                Tuple<float, float>[] ttem = new Tuple<float, float>[count];

                int num2 = 0;


                int num3 = count - 1;
                // With a count of zero, count - 1 is -1 and the loop body never runs.
                if (num3 >= num2)
                {
                    do
                    {
                        ttem[num2] = ReadTexCoord(this, binaryReader, num2);
                        num2++;
                    }
                    while (num2 != num3 + 1);
                }

                first = ttem;
                TexCoords.AddRange(first);
                fileStream.Seek(Header.offsetTriangles, SeekOrigin.Begin);
                count = Header.numTriangles;
                if (count < 0)
                {
                    throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputMustBeNonNegativeString, "count");
                }
                // A triangle record is 12 bytes, the size eu is given here to read.
                CheckRecordCount(fileLength, Header.offsetTriangles, count, 12L);
                Tuple<int[], int[]>[] second;
                Tuple<int[], int[]>[] ttmp = new Tuple<int[], int[]>[count];

                num2 = 0;
                num3 = count - 1;
                if (num3 >= num2)
                {
                    do
                    {
                        ttmp[num2] = eu(binaryReader, num2);
                    }
                    while (num2++ != num3);
                }

                second = ttmp;
                // Validates each face before any face is added, so a bad index rejects the whole
                // triangle section. This keeps later lookups into each frame's vertices and into
                // TexCoords in range.
                foreach (Tuple<int[], int[]> face in second)
                {
                    CheckIndices(face.Item1, Header.numVertices);
                    CheckIndices(face.Item2, Header.numTexCoords);
                }
                Faces.AddRange(second);
                fileStream.Seek(Header.offsetFrames, SeekOrigin.Begin);
                count = Header.numFrames;
                if (count < 0)
                {
                    throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputMustBeNonNegativeString, "count");
                }
                // A frame is 40 bytes of scale, translate and name, plus 4 bytes per vertex.
                // Math.Max keeps a negative vertex count from shrinking the size; ReadFrame
                // rejects that count on its own.
                CheckRecordCount(fileLength, Header.offsetFrames, count, 40L + 4L * Math.Max(Header.numVertices, 0));
                Md2Frame[] third;

                Md2Frame[] ptem = new Md2Frame[count];
                num2 = 0;
                num3 = count - 1;
                if (num3 >= num2)
                {
                    do
                    {
                        ptem[num2] = ReadFrame(this, binaryReader, num2);
                    }
                    while (num2++ != num3);
                }

                third = ptem;
                Frames.AddRange(third);
                binaryReader.Close();
                fileStream.Close();
            }

            /// <summary>
            /// Integer division sets the limit. For example, a 1000-byte file with offset 200 and
            /// 12-byte records leaves 800 bytes, so up to 66 records pass and 67 throws. An offset
            /// past the end makes available negative and throws as well.
            /// </summary>
            private static void CheckRecordCount(long fileLength, int offset, int count, long recordSize)
            {
                long available = fileLength - offset;
                if (offset < 0 || available < 0 || count > available / recordSize)
                {
                    throw new InvalidDataException("MD2 record count exceeds the file size.");
                }
            }

            /// <summary>
            /// A null index array passes; otherwise every index must satisfy 0 &lt;= index &lt;
            /// limit.
            /// </summary>
            private static void CheckIndices(int[] indices, int limit)
            {
                if (indices == null)
                {
                    return;
                }
                foreach (int index in indices)
                {
                    if (index < 0 || index >= limit)
                    {
                        throw new InvalidDataException("MD2 face index out of range.");
                    }
                }
            }


            /// <summary>
            /// Splits CurrentFrame into whole frame and fraction. For example, 2.75 gives (2,
            /// 0.75).
            /// </summary>
            public Tuple<int, float> FrameStep
            {
                get
                {
                    double num = Math.Floor((double)CurrentFrame);
                    int num2 = (int)num;

                    return new Tuple<int, float>(num2, CurrentFrame - (float)num2);
                }
            }

            public void CreateEBO()
            {
                // The indices are simply 0 to ElementCount - 1, because every corner already has
                // its own row in the vertex buffers. Two triangles give 0 through 5, and zero
                // triangles give an empty range.
                IEnumerable<int> count = Operators.CreateSequence<int>(Operators.OperatorIntrinsics.RangeInt32(0, 1, ElementCount - 1));
                int[] t = SeqModule.ToArray<int>(count);

                int i;

                GL.GenBuffers(1, out i);
                ebo = i;
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, ebo);
                GL.BufferData<int>(BufferTarget.ElementArrayBuffer, new IntPtr(4 * ElementCount), t, BufferUsageHint.StaticDraw);
            }

            public void CreateVBO()
            {
                // One row of (s, t) per corner, using the same i / 3, i % 3 mapping as
                // Md2Frame.CreateData. This keeps row i here aligned with row i in each frame's
                // data. The third branch is never used with two columns.
                float[,] item = Array2DModule.InitializeBased<float>(0, 0, (int)ElementCount, 2, FSharpFunc<int, FSharpFunc<int, float>>.FromConverter(delegate(int i)
                {
                    int num = i / 3;
                    int num2 = i % 3;
                    int[] indices = Faces[num].Item2;
                    Tuple<float, float> tuple = TexCoords[indices[num2]];
                    float item2 = tuple.Item2;
                    float item3 = tuple.Item1;
                    return FSharpFunc<int, float>.FromConverter(delegate(int j)
                    {
                        if (j == 0)
                        {
                            return item3;
                        }
                        if (j == 1)
                        {
                            return item2;
                        }
                        return 0.0F;
                    });
                }));
                int i1;


                GL.GenBuffers(1, out i1);
                vbo = i1;
                GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
                // 8 bytes per row for two floats.
                GL.BufferData<float>(BufferTarget.ArrayBuffer, new IntPtr(8 * ElementCount), item, BufferUsageHint.StaticDraw);
            }

            /// <summary>
            /// Per frame slot, attributes 1 and 2 come from the first frame, 9 and 10 from the next
            /// one, and 8 holds texture coordinates. The element buffer indexes all of them
            /// together.
            /// </summary>
            public void Render()
            {
                if (vbo == 0)
                {
                    // The model buffers are created here even when there are no frames, before the
                    // frame check below.
                    CreateVBO();
                }
                if (ebo == 0)
                {
                    CreateEBO();
                }

                // A model with no frames has nothing to draw.
                if (TotalFrames == 0)
                {
                    return;
                }
                // Wraps before the last frame because the next frame index is read as well; it
                // wraps to frame 0, so a single frame blends with itself.
                if (CurrentFrame >= TotalFrames - 1.0F)
                {
                    CurrentFrame = 0.0F;
                }
                // For example, with 5 frames and CurrentFrame 2.75, frames 2 and 3 are bound; 3.5
                // binds frames 3 and 4.
                Md2Frame md2Frame = Frames[FrameStep.Item1];
                Md2Frame md2Frame2 = Frames[(FrameStep.Item1 + 1) % TotalFrames];
                md2Frame.CreateVBO();
                md2Frame2.CreateVBO();
                GL.BindBuffer(BufferTarget.ArrayBuffer, md2Frame.vbo);
                // With a 24-byte stride, offset 12 takes the last three floats of each row and
                // offset 0 the first three. In the rows CreateData builds, these are the position
                // and the normal.
                GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 24, new IntPtr(12));
                GL.EnableVertexAttribArray(1);
                GL.VertexAttribPointer(2, 3, VertexAttribPointerType.Float, false, 24, IntPtr.Zero);
                GL.EnableVertexAttribArray(2);
                // Texture coordinates are bound only when a texture id above zero was loaded and
                // the buffer exists.
                if (texID > 0 && vbo > 0)
                {
                    GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
                    GL.VertexAttribPointer(8, 2, VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
                    GL.EnableVertexAttribArray(8);


                }
                // Same layout as the first frame, moved to attributes 9 and 10 so the shader
                // receives both poses.
                GL.BindBuffer(BufferTarget.ArrayBuffer, md2Frame2.vbo);
                GL.VertexAttribPointer(9, 3, VertexAttribPointerType.Float, false, 24, new IntPtr(12));
                GL.EnableVertexAttribArray(9);
                GL.VertexAttribPointer(10, 3, VertexAttribPointerType.Float, false, 24, IntPtr.Zero);
                GL.EnableVertexAttribArray(10);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, ebo);
                // Unsigned int matches the int indices uploaded by CreateEBO.
                GL.DrawElements(BeginMode.Triangles, ElementCount, DrawElementsType.UnsignedInt, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Tuples are immutable, so the slot is replaced with a count one higher and the normal
        /// added. A slot at (0, zero) becomes (1, normal) after the first face.
        /// </summary>
        internal static void AddNormal(Tuple<float, global::OpenTK.Vector3>[] normals, global::OpenTK.Vector3 normal, int v)
        {
            Tuple<float, global::OpenTK.Vector3> tuple = normals[v];
            global::OpenTK.Vector3 vector = tuple.Item2;
            float num = tuple.Item1;


            vector += normal;
            float num2 = num + 1.0F;
            global::OpenTK.Vector3 item = vector;
            normals[v] = new Tuple<float, global::OpenTK.Vector3>(num2, item);
        }

        /// <summary>
        /// Reads two Int16 values and divides them by the skin size. For example, s = 128 with a
        /// skin width of 256 gives 0.5.
        /// </summary>
        internal static Tuple<float, float> ReadTexCoord(Md2Model model, BinaryReader binary, int p)
        {
            float num = (float)binary.ReadInt16();
            float item = num / (float)model.Header.skinWidth;
            float num2 = (float)binary.ReadInt16();
            return new Tuple<float, float>(item, num2 / (float)model.Header.skinHeight);
        }

        /// <summary>
        /// Reads one frame record at the reader's current position, in the 40 + 4 * numVertices
        /// byte layout that LoadModel checks. It decodes each vertex as a byte position scaled and
        /// translated by the frame's vectors.
        /// </summary>
        internal static Md2Frame ReadFrame(Md2Model model, global::System.IO.BinaryReader binary, int p)
        {
            Md2Frame md2Frame = new Md2Frame(model, model.Header.numVertices);

            // Scale and translate are each three floats, read X, Y and Z in file order.
            global::OpenTK.Vector3 scale = new global::OpenTK.Vector3(binary.ReadSingle(), binary.ReadSingle(), binary.ReadSingle());
            global::OpenTK.Vector3 translate = new global::OpenTK.Vector3(binary.ReadSingle(), binary.ReadSingle(), binary.ReadSingle());

            // These 16 bytes are read to advance past them; they are not used below.
            byte[] tmp = binary.ReadBytes(16);
            int count = model.Header.numVertices;
            if (count < 0)
            {


                throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputMustBeNonNegativeString, "count");
            }
            Tuple<byte[], byte>[] array = new Tuple<byte[], byte>[count];
            int num3 = 0;
            int num4 = count - 1;
            if (num4 >= num3)
            {
                do
                {
                    // Each vertex record is read through ev; only the first three bytes of Item1
                    // are used below, as unsigned positions from 0 to 255.
                    array[num3] = ev(binary, num3);

                    num3++;
                }
                while (num3 != num4 + 1);
            }

            Tuple<byte[], byte>[] first = array;

            Microsoft.FSharp.Collections.ArrayModule.IterateIndexed<Tuple<byte[], byte>>(FSharpFunc<int, FSharpFunc<Tuple<byte[], byte>, Unit>>.FromConverter(delegate(int i)
            {
                return FSharpFunc<Tuple<byte[], byte>, Unit>.FromConverter(delegate(Tuple<byte[], byte> v)
                {
                    byte[] position = v.Item1;
                    // Swaps axes so that file Y becomes negated Z and file Z becomes Y. For
                    // example, bytes (10, 20, 30) with scale 0.5 on every axis and translate (1,
                    // 2, 3) give X = 6, Y = 18, Z = -12.
                    md2Frame.vertices[i].X = (float)(uint)position[0] * scale.X + translate.X;
                    md2Frame.vertices[i].Y = (float)(uint)position[2] * scale.Z + translate.Z;
                    md2Frame.vertices[i].Z = (float)(uint)position[1] * -scale.Y - translate.Y;
                    return null;
                });
            }), first);
            return md2Frame;
        }


    }
}
