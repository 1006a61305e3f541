/*
 * Reads an MD2 model from disk and draws it with OpenGL, with two animation frames bound at once.
 * LoadModel optionally loads a skin next to the model file. It then copies the fixed-size header
 * from the file, checks each section's bounds against the file length, and reads texture
 * coordinates, triangles and frames in that order. Every Md2Frame shares the faces and texture
 * coordinates, while each frame keeps its own positions. Render builds the texture coordinate
 * buffer and the index buffer on first use, wraps CurrentFrame, and binds the current and next
 * frames to separate attribute slots before drawing. LoadModel must run before Render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Microsoft.FSharp.Core;
using static Common;

public static partial class Md2Read{
    [Serializable]
    public class Md2Model : ModelCommon{
        /// <summary>
        /// None when no skin file name was given. In that case texID keeps its default, and Render
        /// binds no texture coordinates.
        /// </summary>
        internal FSharpOption<string> texureName;
        internal string fileName;
        internal int vbo;
        internal int ebo;
        internal Md2Header header;
        /// <summary>
        /// Each face pairs three vertex indices with three texture coordinate indices. LoadModel
        /// checks that both sets are in range.
        /// </summary>
        internal List<Tuple<int[], int[]>> faces;
        internal List<Tuple<float, float>> texCoords;
        internal List<Md2Frame> frames;
        internal int texId;
        /// <summary>
        /// A fractional frame position, which FrameStep splits into a frame index and a blend
        /// fraction.
        /// </summary>
        internal float currentFrame;
        /// <summary>
        /// texureName, when given, is the skin's file name beside the model file.
        /// </summary>
        public Md2Model(string fileName, string texureName = null){
            this.fileName = fileName;
            this.texureName = OptionModule.OfObj(texureName);
            this.faces = new List<Tuple<int[], int[]>>();
            this.texCoords = new List<Tuple<float, float>>();
            this.frames = new List<Md2Frame>();
        }
        public Md2Header Header{
            get{
                return this.header;
            }
            set{
                this.header = value;
            }
        }
        public List<Tuple<int[], int[]>> Faces{
            get{
                return this.faces;
            }
        }
        public List<Tuple<float, float>> TexCoords{
            get{
                return this.texCoords;
            }
        }
        public List<Md2Frame> Frames{
            get{
                return this.frames;
            }
        }
        public int texID{
            get{
                return this.texId;
            }
            set{
                this.texId = value;
            }
        }
        public float CurrentFrame{
            get{
                return this.currentFrame;
            }
            set{
                this.currentFrame = value;
            }
        }
        public int ElementCount{
            get{
                // Three corners per triangle. Every per-corner buffer has this many rows.
                return this.Faces.Count * 3;
            }
        }
        public int TotalFrames{
            get{
                return this.Frames.Count;
            }
        }
        public void LoadModel(){
            if(FSharpOption<string>.get_IsSome(this.texureName)){
                string directory = Path.GetDirectoryName(this.fileName);
                this.texID = TexTure.Load(Path.Combine(directory, this.texureName.Value));
            }
            using FileStream stream = new FileStream(this.fileName, FileMode.Open, FileAccess.Read);
            BinaryReader binary = new BinaryReader(stream);
            // The read is sized by the struct's marshalled layout, so the header's field order
            // must match the file.
            int size = Marshal.SizeOf(this.Header);
            byte[] bytes = new byte[size];
            stream.Read(bytes, 0, bytes.Length);
            IntPtr pointer = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes, 0, pointer, size);
            this.Header = (Md2Header)Marshal.PtrToStructure(pointer, typeof(Md2Header));
            Marshal.FreeHGlobal(pointer);
            long length = stream.Length;
            // This is checked first because the frame section size below multiplies by it.
            if(this.Header.numVertices < 0){
                throw new InvalidDataException("Invalid MD2 vertex count.");
            }
            // Item sizes match what the readers below consume. A texture coordinate is two 16-bit
            // values and a triangle is six. A frame is 40 bytes of scale, translate and skipped
            // data, plus four bytes per vertex.
            CheckSection(this.Header.offsetTexCoords, this.Header.numTexCoords, 4L, length);
            CheckSection(this.Header.offsetTriangles, this.Header.numTriangles, 12L, length);
            CheckSection(this.Header.offsetFrames, this.Header.numFrames, 40L + 4L * this.Header.numVertices, length);

            stream.Seek(this.Header.offsetTexCoords, SeekOrigin.Begin);
            Tuple<float, float>[] texCoordArray = new Tuple<float, float>[this.Header.numTexCoords];
            for(int i = 0; i < texCoordArray.Length; i++){
                float s = binary.ReadInt16();
                // Texture coordinates are stored in skin pixels and scaled to the 0 to 1 range: an
                // s of 128 on a 256-wide skin gives 0.5.
                float u = s / this.Header.skinWidth;
                float t = binary.ReadInt16();
                texCoordArray[i] = new Tuple<float, float>(u, t / this.Header.skinHeight);
            }
            this.TexCoords.AddRange(texCoordArray);

            stream.Seek(this.Header.offsetTriangles, SeekOrigin.Begin);
            Tuple<int[], int[]>[] faceArray = new Tuple<int[], int[]>[this.Header.numTriangles];
            for(int i = 0; i < faceArray.Length; i++){
                int[] vertexIndices = new int[]{binary.ReadInt16(), binary.ReadInt16(), binary.ReadInt16()};
                int[] texCoordIndices = new int[]{binary.ReadInt16(), binary.ReadInt16(), binary.ReadInt16()};
                // Any index outside its section throws, which keeps later lookups in CreateData
                // and CreateVBO in bounds.
                for(int j = 0; j < 3; j++){
                    if(vertexIndices[j] < 0 || vertexIndices[j] >= this.Header.numVertices || texCoordIndices[j] < 0 || texCoordIndices[j] >= this.Header.numTexCoords){
                        throw new InvalidDataException("Invalid MD2 triangle index.");
                    }
                }
                faceArray[i] = new Tuple<int[], int[]>(vertexIndices, texCoordIndices);
            }
            this.Faces.AddRange(faceArray);

            stream.Seek(this.Header.offsetFrames, SeekOrigin.Begin);
            Md2Frame[] frameArray = new Md2Frame[this.Header.numFrames];
            for(int i = 0; i < frameArray.Length; i++){
                frameArray[i] = this.ReadFrame(binary);
            }
            this.Frames.AddRange(frameArray);
            binary.Close();
            stream.Close();
        }
        private static void CheckSection(int offset, int count, long itemSize, long length){
            // Uses division so that offset plus count times item size cannot overflow. With a
            // length of 1000, offset 900 and item size 12, at most 8 items fit.
            if(offset < 0 || count < 0 || offset > length || count > (length - offset) / itemSize){
                throw new InvalidDataException("Invalid MD2 section bounds.");
            }
        }
        private Md2Frame ReadFrame(BinaryReader binary){
            Md2Frame frame = new Md2Frame(this, this.Header.numVertices);
            Vector3 scale = new Vector3(binary.ReadSingle(), binary.ReadSingle(), binary.ReadSingle());
            Vector3 translate = new Vector3(binary.ReadSingle(), binary.ReadSingle(), binary.ReadSingle());
            // Skips sixteen bytes after scale and translate; they are not stored.
            binary.ReadBytes(16);
            int count = this.Header.numVertices;
            for(int i = 0; i < count; i++){
                byte[] position = new byte[]{binary.ReadByte(), binary.ReadByte(), binary.ReadByte()};
                // Each vertex takes four bytes, and the fourth is read and discarded.
                binary.ReadByte();
                // Swaps the file's Y and Z axes and negates the new Z. A file Y byte of 10 with
                // scale 0.5 and translate 2 gives Z = -(10 * 0.5 + 2) = -7.
                frame.Vectexs[i].X = position[0] * scale.X + translate.X;
                frame.Vectexs[i].Y = position[2] * scale.Z + translate.Z;
                frame.Vectexs[i].Z = position[1] * -scale.Y - translate.Y;
            }
            return frame;
        }
        public Tuple<int, float> FrameStep{
            get{
                // Floor keeps the index at or below CurrentFrame: 2.75 gives frame 2 with blend
                // 0.75.
                int frame = (int)Math.Floor(this.CurrentFrame);
                float blend = this.CurrentFrame - frame;
                return new Tuple<int, float>(frame, blend);
            }
        }
        public void CreateEBO(){
            // The buffers are already unrolled per corner, so the indices simply run from 0 to
            // ElementCount - 1 in order.
            int[] indices = new int[this.ElementCount];
            for(int i = 0; i < indices.Length; i++){
                indices[i] = i;
            }
            int buffer = 0;
            GL.GenBuffers(1, out buffer);
            this.ebo = buffer;
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, this.ebo);
            GL.BufferData<int>(BufferTarget.ElementArrayBuffer, new IntPtr(sizeof(int) * this.ElementCount), indices, BufferUsageHint.StaticDraw);
        }
        public void CreateVBO(){
            int count = this.ElementCount;
            float[,] data = new float[count, 2];
            for(int i = 0; i < count; i++){
                // Row i takes the texture index of corner i % 3 of face i / 3, the same order as
                // each frame's data rows.
                int[] texIndices = this.Faces[i / 3].Item2;
                Tuple<float, float> texCoord = this.TexCoords[texIndices[i % 3]];
                data[i, 0] = texCoord.Item1;
                data[i, 1] = texCoord.Item2;
            }
            int buffer = 0;
            GL.GenBuffers(1, out buffer);
            this.vbo = buffer;
            GL.BindBuffer(BufferTarget.ArrayBuffer, this.vbo);
            // Eight bytes per row: two four-byte floats.
            GL.BufferData<float>(BufferTarget.ArrayBuffer, new IntPtr(8 * this.ElementCount), data, BufferUsageHint.StaticDraw);
        }
        public void Render(){
            // Zero marks a buffer that has not been created yet. Each buffer is built on the first
            // Render and never rebuilt.
            if(this.vbo == 0){
                this.CreateVBO();
            }
            if(this.ebo == 0){
                this.CreateEBO();
            }
            // A model with no frames has nothing to draw.
            if(this.TotalFrames == 0){
                return;
            }
            // Wraps before the last frame, and the next frame, Item1 + 1, wraps to frame 0, so a
            // single frame blends with itself.
            if(this.CurrentFrame >= this.TotalFrames - 1f){
                this.CurrentFrame = 0f;
            }
            // With 5 frames and a CurrentFrame of 3.4, current is frame 3 and next is frame 4.
            // Values of 4 or more were reset to 0 above.
            Md2Frame current = this.Frames[this.FrameStep.Item1];
            Md2Frame next = this.Frames[(this.FrameStep.Item1 + 1) % this.TotalFrames];
            // Each frame uploads its data the first time it is drawn, and later calls do nothing.
            current.CreateVBO();
            next.CreateVBO();
            GL.BindBuffer(BufferTarget.ArrayBuffer, current.VBO);
            // A stride of 24 is one row of six floats. Positions start at byte 12 and normals at
            // byte 0, so slots 1 and 2 get the current frame's position and normal.
            GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 24, new IntPtr(12));
            GL.EnableVertexAttribArray(1);
            GL.VertexAttribPointer(2, 3, VertexAttribPointerType.Float, false, 24, IntPtr.Zero);
            GL.EnableVertexAttribArray(2);
            // Texture coordinates go to slot 8 only when a skin loaded with a positive id.
            if(this.texID > 0 && this.vbo > 0){
                GL.BindBuffer(BufferTarget.ArrayBuffer, this.vbo);
                GL.VertexAttribPointer(8, 2, VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
                GL.EnableVertexAttribArray(8);
            }
            GL.BindBuffer(BufferTarget.ArrayBuffer, next.VBO);
            // Slots 9 and 10 get the next frame's position and normal, using the same row layout.
            GL.VertexAttribPointer(9, 3, VertexAttribPointerType.Float, false, 24, new IntPtr(12));
            GL.EnableVertexAttribArray(9);
            GL.VertexAttribPointer(10, 3, VertexAttribPointerType.Float, false, 24, IntPtr.Zero);
            GL.EnableVertexAttribArray(10);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, this.ebo);
            // Draws ElementCount indices as unsigned ints, matching the int array that CreateEBO
            // uploaded.
            GL.DrawElements(BeginMode.Triangles, this.ElementCount, DrawElementsType.UnsignedInt, IntPtr.Zero);
        }
    }
}
