/*
 * Holds one animation frame's vertex positions for an Md2Model. It combines them with the model's
 * shared face list to make an array of normal and position rows, one row per face corner, which
 * CreateVBO uploads once to an OpenGL array buffer. The data is built lazily: reading DataArray
 * calls CreateData when no rows exist yet, and CreateVBO reads DataArray, so uploading also builds
 * it. The model's faces must be loaded before that happens.
 */
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;

public static partial class Md2Read{
    [Serializable]
    public partial class Md2Frame{
        internal Md2Model md2Model;
        /// <summary>
        /// Rows of six floats, one per face corner. Zero length marks data that has not been built
        /// yet.
        /// </summary>
        internal float[,] points;
        internal int vbo;
        internal Vector3[] vectexs;
        internal string name;
        /// <summary>
        /// Keeps its model, whose faces it draws, and room for count vertices; the points stay
        /// empty until DataArray builds them.
        /// </summary>
        public Md2Frame(Md2Model md2Model, int count){
            this.md2Model = md2Model;
            this.vectexs = new Vector3[count];
            this.points = new float[0, 0];
        }
        public System.Collections.Generic.List<Tuple<int[], int[]>> Faces{
            get{
                return this.md2Model.Faces;
            }
        }
        public int ElementCount{
            get{
                return this.md2Model.ElementCount;
            }
        }
        public int VBO{
            get{
                return this.vbo;
            }
        }
        public Vector3[] Vectexs{
            get{
                return this.vectexs;
            }
        }
        public string Name{
            get{
                return this.name;
            }
        }
        public float[,] DataArray{
            get{
                if(this.points.Length == 0){
                    this.CreateData();
                }
                return this.points;
            }
        }
        public void CreateData(){
            // For each vertex, a count of the faces touching it and the sum of their normals, used
            // for averaging below.
            Tuple<float, Vector3>[] normals = new Tuple<float, Vector3>[this.Vectexs.Length];
            Tuple<float, Vector3> empty = new Tuple<float, Vector3>(0f, Vector3.Zero);
            for(int i = 0; i < normals.Length; i++){
                normals[i] = empty;
            }
            this.Faces.ForEach(face => {
                int[] indices = face.Item1;
                Vector3 edge1 = this.Vectexs[indices[1]] - this.Vectexs[indices[0]];
                Vector3 edge2 = this.Vectexs[indices[2]] - this.Vectexs[indices[0]];
                // The negation decides which side of a face counts as outward. Removing it flips
                // every normal.
                Vector3 normal = -Vector3.Cross(edge1, edge2);
                foreach(int v in indices){
                    Tuple<float, Vector3> sum = normals[v];
                    normals[v] = new Tuple<float, Vector3>(sum.Item1 + 1f, sum.Item2 + normal);
                }
            });
            int count = this.ElementCount;
            float[,] data = new float[count, 6];
            for(int i = 0; i < count; i++){
                // Row i is corner i % 3 of face i / 3, so row 7 is corner 1 of face 2. This is the
                // same order the model uses for texture coordinate rows and indices.
                int[] indices = this.Faces[i / 3].Item1;
                int vertex = indices[i % 3];
                // Averages the face normals without normalising. A vertex shared by faces with
                // normals (0,0,2) and (0,0,4) sums to (0,0,6) over 2, giving (0,0,3).
                Vector3 normal = normals[vertex].Item2 / normals[vertex].Item1;
                Vector3 position = this.Vectexs[vertex];
                data[i, 0] = normal.X;
                data[i, 1] = normal.Y;
                data[i, 2] = normal.Z;
                data[i, 3] = position.X;
                data[i, 4] = position.Y;
                data[i, 5] = position.Z;
            }
            this.points = data;
        }
        public void CreateVBO(){
            // A nonzero vbo means the data was already uploaded, so later calls skip all GL work.
            // The array buffer binding is left pointing at this buffer.
            if(this.vbo == 0){
                int buffer = 0;
                GL.GenBuffers(1, out buffer);
                this.vbo = buffer;
                GL.BindBuffer(BufferTarget.ArrayBuffer, this.vbo);
                GL.BufferData<float>(BufferTarget.ArrayBuffer, new IntPtr(sizeof(float) * this.ElementCount * 6), this.DataArray, BufferUsageHint.StaticDraw);
            }
        }
    }
}
