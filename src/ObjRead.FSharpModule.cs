/*
 * Loads a Wavefront OBJ model and its MTL materials, builds per-vertex attributes, and uploads and
 * draws each group through OpenGL vertex and element buffers. LoadObjModel reads positions,
 * texcoords, normals, groups and face lines into an ObjModel, and each face line becomes an
 * ObjFace of VertexAttribute indices. Two passes over all groups then resolve each index into the
 * shared lists, pick each group's material, and sum and average face normals and tangents in
 * arrays indexed by position. After that the raw lists are cleared, so CreateVbo and DrawVbo work
 * only from the data copied into each vertex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Common;

[CompilationMapping(SourceConstructFlags.Module)]
public static partial class ObjRead
{
  /// <summary>
  /// Returns a predicate that strips leading spaces and tabs and then matches the given text
  /// case-insensitively, so "Ka 1 1 1" and "ka 1 1 1" both match "ka ".
  /// </summary>
  internal static FSharpFunc<string, bool> startsWith(string suffix)
  {
    return new ObjRead.StartsWithFunc(suffix);
  }
  /// <summary>
  /// Copies position, texcoord and normal values out of the model's shared lists into the vertex.
  /// OBJ indices are 1-based, hence the -1; zero, negative or unparsed indices (strToInt gives -1)
  /// are skipped and leave the field at its default.
  /// </summary>
  internal static void fillVertex(ObjRead.ObjModel owner, ObjRead.VertexAttribute vect)
  {
    if (vect.positionIndex > 0) {
      vect.position = owner.positions[vect.positionIndex - 1];
    }
    if (vect.texcoordIndex > 0) {
      vect.texcoord = owner.texcoords[vect.texcoordIndex - 1];
    }
    if (vect.normalIndex > 0) {
      vect.normal = owner.normals[vect.normalIndex - 1];
    }
  }
  /// <summary>
  /// Adds one face normal into the running sum for the vertex's position slot and adds one to that
  /// slot's count, e.g. (2, (0,0,2)) plus (0,0,1) becomes (3, (0,0,3)).
  /// </summary>
  internal static void addFaceNormal(Tuple<float, Vector3>[] pIndN, Vector3 faceNormal, ObjRead.VertexAttribute v)
  {
    Tuple<float, Vector3> tuple = pIndN[v.positionIndex - 1];
    Vector3 vector3_1 = tuple.Item2;
    float num = tuple.Item1;
    Vector3 vector3_2 = vector3_1 + faceNormal;
    int index = v.positionIndex - 1;
    // The tuple is immutable, so the slot is replaced with a new one rather than updated in place.
    double num1 = (double) num + 1.0;
    Vector3 vector3_3 = vector3_2;
    pIndN[index] = new Tuple<float, Vector3>((float) num1, vector3_3);
  }
  /// <summary>
  /// Does the same running sum as addFaceNormal, but in the tangent array, so both arrays keep a
  /// count and a sum for each position.
  /// </summary>
  internal static void addTangent(Tuple<float, Vector3>[] pIndT, Vector3 T, ObjRead.VertexAttribute vect)
  {
    Tuple<float, Vector3> tuple = pIndT[vect.positionIndex - 1];
    Vector3 vector3_1 = tuple.Item2;
    float num = tuple.Item1;
    Vector3 vector3_2 = vector3_1 + T;
    int index = vect.positionIndex - 1;
    double num1 = (double) num + 1.0;
    Vector3 vector3_3 = vector3_2;
    pIndT[index] = new Tuple<float, Vector3>((float) num1, vector3_3);
  }
  /// <summary>
  /// Turns the summed normal for the vertex's position into a unit vector. Dividing by the count
  /// does not change the direction; Normalize sets the length.
  /// </summary>
  internal static void averageNormal(Tuple<float, Vector3>[] pIndN, ObjRead.VertexAttribute v)
  {
    Tuple<float, Vector3> tuple = pIndN[v.positionIndex - 1];
    Vector3 vector3_1 = tuple.Item2;
    float num = tuple.Item1;
    v.normal = Vector3.Normalize(vector3_1 / num);
    // Storing the count in linkFace makes PointArray emit the normal block even when the vertex
    // had no normal index.
    v.linkFace = (int) num;
  }
  /// <summary>
  /// Averages the tangent sum for the vertex's position into a unit vector. Setting linkFace here
  /// also causes PointArray to include the normal block for that vertex.
  /// </summary>
  internal static void averageTangent(Tuple<float, Vector3>[] pIndT, ObjRead.VertexAttribute v)
  {
    Tuple<float, Vector3> tuple = pIndT[v.positionIndex - 1];
    Vector3 vector3_1 = tuple.Item2;
    float num = tuple.Item1;
    v.tangent = Vector3.Normalize(vector3_1 / num);
    v.linkFace = (int) num;
  }
  
  /// <summary>
  /// Holds one newmtl entry from an MTL file: colours, shininess, texture file names, and the
  /// texture handles set in ObjGroup.CreateVBO.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class ObjMaterialItem
  {
    internal string name;
    /// <summary>
    /// Colour arrays hold one float per token parsed from the line, so their length follows the
    /// file, not a fixed count.
    /// </summary>
    internal float[] emissive;
    internal float[] ambient;
    internal float[] diffuse;
    internal float[] specular;
    internal float shiness;
    internal string diffuseMap;
    internal string specularMap;
    internal string bumpMap;
    /// <summary>
    /// These ids hold what TexTure.Load returned once the matching file is found; CreateVBO sets
    /// only diffuseId and bumpId.
    /// </summary>
    internal int diffuseId;
    internal int specularId;
    internal int bumpId;
    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
    public float[] Emissive
    {
      get
      {
        return this.emissive;
      }
      set
      {
        this.emissive = value;
      }
    }
    public float[] Ambient
    {
      get
      {
        return this.ambient;
      }
      set
      {
        this.ambient = value;
      }
    }
    public float[] Diffuse
    {
      get
      {
        return this.diffuse;
      }
      set
      {
        this.diffuse = value;
      }
    }
    public float[] Specular
    {
      get
      {
        return this.specular;
      }
      set
      {
        this.specular = value;
      }
    }
    public float Shiness
    {
      get
      {
        return this.shiness;
      }
      set
      {
        this.shiness = value;
      }
    }
    public string DiffuseMap
    {
      get
      {
        return this.diffuseMap;
      }
      set
      {
        this.diffuseMap = value;
      }
    }
    public string SpecularMap
    {
      get
      {
        return this.specularMap;
      }
      set
      {
        this.specularMap = value;
      }
    }
    public string BumpMap
    {
      get
      {
        return this.bumpMap;
      }
      set
      {
        this.bumpMap = value;
      }
    }
    public int DiffuseID
    {
      get
      {
        return this.diffuseId;
      }
      set
      {
        this.diffuseId = value;
      }
    }
    public int SpecularID
    {
      get
      {
        return this.specularId;
      }
      set
      {
        this.specularId = value;
      }
    }
    public int BumpID
    {
      get
      {
        return this.bumpId;
      }
      set
      {
        this.bumpId = value;
      }
    }
  }
  
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class ObjMaterial
  {
    /// <summary>
    /// Set to the mtllib string from the OBJ file; groups match their materials by comparing this
    /// name with their own mtllib.
    /// </summary>
    internal string name;
    internal List<ObjRead.ObjMaterialItem> items;
    /// <summary>
    /// The item being filled while an MTL file is read. Property lines write into it, so a newmtl
    /// line has to come before them.
    /// </summary>
    internal ObjRead.ObjMaterialItem current;
    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
    public List<ObjRead.ObjMaterialItem> Items
    {
      get
      {
        return this.items;
      }
      set
      {
        this.items = value;
      }
    }
    public ObjRead.ObjMaterialItem currentItem
    {
      get
      {
        return this.current;
      }
      set
      {
        this.current = value;
      }
    }
  }
  
  /// <summary>
  /// One corner of a face: the 1-based OBJ indices from the face token, and the values fillVertex
  /// and the averaging passes write from them.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class VertexAttribute
  {
    internal Vector3 position;
    internal Vector2 texcoord;
    internal Vector3 normal;
    internal Vector3 tangent;
    internal int positionIndex;
    internal int texcoordIndex;
    internal int normalIndex;
    /// <summary>
    /// Number of face-corner contributions summed for this position during averaging; a value above
    /// zero also marks the normal as present.
    /// </summary>
    internal int linkFace;
    public Vector3 Position
    {
      get
      {
        return this.position;
      }
      set
      {
        this.position = value;
      }
    }
    public Vector2 Texcoord
    {
      get
      {
        return this.texcoord;
      }
      set
      {
        this.texcoord = value;
      }
    }
    public Vector3 Normal
    {
      get
      {
        return this.normal;
      }
      set
      {
        this.normal = value;
      }
    }
    public Vector3 Tangent
    {
      get
      {
        return this.tangent;
      }
      set
      {
        this.tangent = value;
      }
    }
    public int PositionIndex
    {
      get
      {
        return this.positionIndex;
      }
      set
      {
        this.positionIndex = value;
      }
    }
    public int TexcoordIndex
    {
      get
      {
        return this.texcoordIndex;
      }
      set
      {
        this.texcoordIndex = value;
      }
    }
    public int NormalIndex
    {
      get
      {
        return this.normalIndex;
      }
      set
      {
        this.normalIndex = value;
      }
    }
    public int LinkFace
    {
      get
      {
        return this.linkFace;
      }
      set
      {
        this.linkFace = value;
      }
    }
    /// <summary>
    /// Parses one face token. "5" sets only the position, "5/2" sets position and texcoord, "5/2/7"
    /// sets all three, and "5//7" sets position and normal while the empty middle part leaves
    /// texcoord unset. A token with four or more parts sets nothing.
    /// </summary>
    public void SetValue(string line)
    {
      ObjRead.VertexAttribute vertexAttribute = this;
      string[] strArray = line.Split(new char[1]
      {
        '/'
      });
      int length = strArray.Length;
      if (length == 1)
      {
        this.positionIndex = vertexAttribute.strToInt(strArray[0]);
      }
      else if (length == 2)
      {
        this.positionIndex = vertexAttribute.strToInt(strArray[0]);
        this.texcoordIndex = vertexAttribute.strToInt(strArray[1]);
      }
      else if (length == 3)
      {
        this.positionIndex = vertexAttribute.strToInt(strArray[0]);
        this.normalIndex = vertexAttribute.strToInt(strArray[2]);
        if (!string.Equals(strArray[1], "") && !string.Equals(strArray[1], (string) null))
          this.texcoordIndex = vertexAttribute.strToInt(strArray[1]);
      }
    }
    /// <summary>
    /// Builds this vertex's interleaved floats in the order texcoord, tangent, normal, position,
    /// taking each block only if it is present. For example, a vertex with texcoord and normal
    /// indices and no tangent gives 2+3+3 = 8 floats. The list is rebuilt on every read.
    /// </summary>
    public List<float> PointArray
    {
      get
      {
        List<float> local = new List<float>();
        // V is stored as 1 - Y, so a texcoord (0.25, 0.1) comes out as (0.25, 0.9).
        if (this.texcoordIndex > 0)
          local.AddRange((IEnumerable<float>) new float[2]
          {
            this.texcoord.X,
            1f - this.texcoord.Y
          });
        // A zero tangent counts as absent; a present tangent gets a fourth component of 1.
        if (!(this.tangent == Vector3.Zero))
          local.AddRange((IEnumerable<float>) new float[4]
          {
            this.tangent.X,
            this.tangent.Y,
            this.tangent.Z,
            1f
          });
        if (this.normalIndex > 0 || this.linkFace > 0)
          local.AddRange((IEnumerable<float>) new float[3]
          {
            this.normal.X,
            this.normal.Y,
            this.normal.Z
          });
        if (this.positionIndex > 0)
          local.AddRange((IEnumerable<float>) new float[3]
          {
            this.position.X,
            this.position.Y,
            this.position.Z
          });
        return local;
      }
    }
    /// <summary>
    /// Returns -1 for any token int.TryParse rejects, including empty text. Being below 1, that
    /// value makes fillVertex skip the attribute.
    /// </summary>
    internal int strToInt(string str)
    {
      int value = 0;
      Tuple<bool, int> tuple = new Tuple<bool, int>(int.TryParse(str, out value), value);
      bool flag = tuple.Item1;
      int num = tuple.Item2;
      return !flag ? -1 : num;
    }
  }
  
  /// <summary>
  /// One face line as an array of vertex attributes. It keeps the corners as written and expands
  /// quads into two triangles only when they are read.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class ObjFace
  {
    internal ObjRead.VertexAttribute[] vectexs;
    internal Vector3 faceNormal;
    /// <summary>
    /// Returns a new array each call. A quad 0,1,2,3 becomes 0,1,2,3,0,2, so a triangle list reads
    /// it as (0,1,2) and (3,0,2). Triangles and faces with five or more corners are returned
    /// unchanged.
    /// </summary>
    public ObjRead.VertexAttribute[] Vectexs
    {
      get
      {
        ObjRead.VertexAttribute[] fromSlice = ArrayModule.GetSubArray<ObjRead.VertexAttribute>(this.vectexs, 0, this.vectexs.Length - 1 - 0 + 1);
        if (this.vectexs.Length == 4)
          fromSlice = Microsoft.FSharp.Collections.ArrayModule.Append<ObjRead.VertexAttribute>(fromSlice, new ObjRead.VertexAttribute[2]
          {
            this.vectexs[0],
            this.vectexs[2]
          });
        return fromSlice;
      }
    }
    public Vector3 FaceNormal
    {
      get
      {
        return this.faceNormal;
      }
      set
      {
        this.faceNormal = value;
      }
    }
    /// <summary>
    /// Trailing spaces are trimmed so the split leaves no empty last token. Each space-separated
    /// token becomes one VertexAttribute parsed by SetValue.
    /// </summary>
    public void AddVectex(string line)
    {
      string[] strArray = line.TrimEnd(new char[1]
      {
        ' '
      }).Split(new char[1]
      {
        ' '
      });
      ObjRead.ObjFace objFace = this;
      int length = strArray.Length;
      ObjRead.VertexAttribute[] vertexAttributeArray = new ObjRead.VertexAttribute[length];
      ObjRead.ObjFace objFace1 = objFace;
      int index = 0;
      int num = length - 1;
      if (num >= index) {
        do {
          ObjRead.VertexAttribute vertexAttribute = new ObjRead.VertexAttribute();
          vertexAttribute.SetValue(strArray[index]);
          vertexAttributeArray[index] = vertexAttribute;
          ++index;
        } while (index != num + 1);
      }
      objFace1.vectexs = vertexAttributeArray;
    }
    /// <summary>
    /// Counts the expanded vertices, so a quad reports 6.
    /// </summary>
    public int VertexCount
    {
      get
      {
        return this.Vectexs.Length;
      }
    }
  }
  
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public partial class ObjGroup
  {
    /// <summary>
    /// Vertices in draw order for this group; DataArray turns each one into a row of interleaved
    /// floats.
    /// </summary>
    internal List<ObjRead.VertexAttribute> vectexs;
    /// <summary>
    /// Interleaved vertex data, built lazily by DataArray the first time its length is below one.
    /// </summary>
    internal float[,] points;
    /// <summary>
    /// OpenGL buffer names from CreateVBO; DrawVBO draws only once both are above zero.
    /// </summary>
    internal int vbo;
    internal int ebo;
    internal List<ObjRead.ObjFace> faces;
    /// <summary>
    /// The OBJ mtllib current when the group was created, and the usemtl name; both are used in
    /// GroupPrepare to find the material item.
    /// </summary>
    internal string mtllib;
    internal string usemtl;
    internal string name;
    internal ObjRead.ObjMaterialItem material;
    /// <summary>
    /// Set only when both the material file and the item are found. CreateVBO then loads textures
    /// from path.
    /// </summary>
    internal bool isHaveMaterial;
    internal string path;
    public List<ObjRead.ObjFace> Faces
    {
      get
      {
        return this.faces;
      }
      set
      {
        this.faces = value;
      }
    }
    public string Mtllib
    {
      get
      {
        return this.mtllib;
      }
      set
      {
        this.mtllib = value;
      }
    }
    public string Usemtl
    {
      get
      {
        return this.usemtl;
      }
      set
      {
        this.usemtl = value;
      }
    }
    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
    public ObjRead.ObjMaterialItem Material
    {
      get
      {
        return this.material;
      }
      set
      {
        this.material = value;
      }
    }
    public bool IsHaveMaterial
    {
      get
      {
        return this.isHaveMaterial;
      }
      set
      {
        this.isHaveMaterial = value;
      }
    }
    public string Path
    {
      get
      {
        return this.path;
      }
      set
      {
        this.path = value;
      }
    }
    /// <summary>
    /// Builds a rows-by-columns float array with one row per vertex. The column count comes from
    /// the first vertex, so every vertex must give at least that many floats, or PointValueFunc's
    /// list index fails.
    /// </summary>
    public float[,] DataArray
    {
      get
      {
        if (this.points.Length < 1)
        {
          int rows = this.vectexs.Count;
          if (rows > 0)
          {
            // An empty first row or no vertices leaves points as it was, and the same check runs
            // on the next read.
            int columns = this.vectexs[0].PointArray.Count;
            if (columns > 0)
              this.points = Microsoft.FSharp.Collections.Array2DModule.InitializeBased<float>(0, 0, rows, columns, new ObjRead.PointValueFunc { owner = this });
          }
        }
        return this.points;
      }
    }
    /// <summary>
    /// Uploads the interleaved data and an index buffer, then loads diffuse and bump textures. An
    /// OpenGL context must be current on the calling thread.
    /// </summary>
    public void CreateVBO()
    {
      ObjRead.ObjGroup objGroup = this;
      if (objGroup.ElementLength > 0)
      {
        int vertexBuffer = 0;
        GL.GenBuffers(1, out vertexBuffer);
        this.vbo = vertexBuffer;
        GL.BindBuffer(BufferTarget.ArrayBuffer, this.vbo);
        // Size in bytes is 4 per float times rows times floats per row, e.g. 6 vertices × 8 floats
        // × 4 = 192 bytes.
        GL.BufferData<float>(BufferTarget.ArrayBuffer, new IntPtr(4 * objGroup.ElementLength * objGroup.VectorLength), objGroup.DataArray, BufferUsageHint.StaticDraw);
        int lastIndex = objGroup.ElementLength - 1;
        // Indices run 0..ElementLength-1 in order, so vertices are drawn as they appear in
        // DataArray with no sharing, e.g. 6 vertices give [0,1,2,3,4,5].
        int[] outArray = SeqModule.ToArray<int>(Operators.CreateSequence<int>(Operators.OperatorIntrinsics.RangeInt32(0, 1, lastIndex)));
        int elementBuffer = 0;
        GL.GenBuffers(1, out elementBuffer);
        this.ebo = elementBuffer;
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, this.ebo);
        GL.BufferData<int>(BufferTarget.ElementArrayBuffer, new IntPtr(4 * objGroup.ElementLength), outArray, BufferUsageHint.StaticDraw);
      }
      if (this.isHaveMaterial)
      {
        // Texture names are resolved against the OBJ file's directory, set in GroupPrepare.
        string diffusePath = System.IO.Path.Combine(this.path, this.material.diffuseMap);
        string bumpPath = System.IO.Path.Combine(this.path, this.material.bumpMap);
        // A missing file leaves the id unset; the diffuse map goes to texture unit 0 and the bump
        // map to unit 1.
        if (File.Exists(diffusePath))
        {
          GL.ActiveTexture(TextureUnit.Texture0);
          this.material.diffuseId = TexTure.Load(diffusePath);
        }
        if (File.Exists(bumpPath))
        {
          GL.ActiveTexture(TextureUnit.Texture1);
          this.material.bumpId = TexTure.Load(bumpPath);
        }
      }
    }
    /// <summary>
    /// Binds both buffers, describes the interleaved layout starting at offset zero with stride 0,
    /// and draws ElementLength indices as triangles. Groups with no buffers are skipped.
    /// </summary>
    public void DrawVBO()
    {
      ObjRead.ObjGroup objGroup = this;
      if (this.vbo > 0 && this.ebo > 0)
      {
        GL.BindBuffer(BufferTarget.ArrayBuffer, this.vbo);
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, this.ebo);
        GL.InterleavedArrays(objGroup.InterFormat, 0, IntPtr.Zero);
        GL.DrawElements(BeginMode.Triangles, objGroup.ElementLength, DrawElementsType.UnsignedInt, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Cell generator for DataArray: cell (i, j) is float j of vertex i's PointArray, which is
  /// rebuilt for each cell.
  /// </summary>
  [Serializable]
  internal class PointValueFunc : OptimizedClosures.FSharpFunc<int, int, float>
  {
    public ObjRead.ObjGroup owner;

    public override float Invoke(int i, int j)
    {
      return this.owner.vectexs[i].PointArray[j];
    }
  }
  
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public partial class ObjModel
  {
    /// <summary>
    /// Path of the OBJ file; its directory is used to find the MTL file and the textures.
    /// </summary>
    internal string fileName;
    /// <summary>
    /// Name from the last "g" line; CurrentGroup uses it to find or create the group that faces go
    /// into.
    /// </summary>
    internal string groupName;
    /// <summary>
    /// Groups in the order they were added. Both processing passes and the draw calls run over this
    /// list.
    /// </summary>
    internal FSharpList<ObjRead.ObjGroup> groups;
    internal ObjRead.ObjGroup group;
    internal string mtllib;
    internal Vector3 translation;
    internal Vector3 rotate;
    internal float rotateAngle;
    internal bool bFirstRotate;
    internal Matrix4 m;
    internal Matrix4 inv;
    /// <summary>
    /// Raw v, vn and vt entries indexed by the faces. They are cleared at the end of LoadObjModel
    /// once their values have been copied into the vertices.
    /// </summary>
    internal List<Vector3> positions;
    internal List<Vector3> normals;
    internal List<Vector2> texcoords;
    internal List<ObjRead.ObjMaterial> materials;
    /// <summary>
    /// When set and the file has no vn lines, normals are built from face geometry during loading.
    /// </summary>
    internal bool isAutoNormal;
    public List<Vector3> Positions
    {
      get
      {
        return this.positions;
      }
      set
      {
        this.positions = value;
      }
    }
    public List<Vector3> Normals
    {
      get
      {
        return this.normals;
      }
      set
      {
        this.normals = value;
      }
    }
    public List<Vector2> Texcoords
    {
      get
      {
        return this.texcoords;
      }
      set
      {
        this.texcoords = value;
      }
    }
    public List<ObjRead.ObjMaterial> Materials
    {
      get
      {
        return this.materials;
      }
      set
      {
        this.materials = value;
      }
    }
    public bool IsAutoNormal
    {
      get
      {
        return this.isAutoNormal;
      }
      set
      {
        this.isAutoNormal = value;
      }
    }
    /// <summary>
    /// Parses every value after the keyword as an invariant-culture float, e.g. "v 1 2.5 -3" gives
    /// [1, 2.5, -3].
    /// </summary>
    public float[] GetLineFloatArray(string line)
    {
      ObjRead.ObjModel objModel = this;
      string[] strArray = objModel.getLineValue(line);
      int length = strArray.Length;
      float[] local = new float[length];
      int index = 0;
      int num = length - 1;
      if (num >= index) {
        do {
          local[index] = objModel.strToFloat(strArray[index]);
          ++index;
        } while (index != num + 1);
      }
      return local;
    }
    /// <summary>
    /// Joins the values after the keyword with the separator, default one space, so "usemtl  red
    /// metal" gives "red metal".
    /// </summary>
    public string GetLineValue(string line, [OptionalArgument] FSharpOption<string> sep)
    {
      ObjRead.ObjModel objModel = this;
      string defaultArgument = Operators.DefaultArg<string>(sep, " ");
      string[] strArray = objModel.getLineValue(line);
      return string.Join(defaultArgument, (IEnumerable<string>) strArray);
    }
    /// <summary>
    /// Returns the group whose name equals groupName, creating it first with the current mtllib if
    /// none exists. It also stores the result in group, which later face lines reuse.
    /// </summary>
    public ObjRead.ObjGroup CurrentGroup
    {
      get
      {
        ObjRead.ObjModel objModel = this;
        // string.Equals treats two nulls as equal, so before any "g" line faces go into a group
        // whose name equals the starting groupName.
        if (!ListModule.Exists<ObjRead.ObjGroup>(new ObjRead.GroupNameMatch { owner = this }, this.groups)) {
          ObjRead.ObjGroup objGroup = new ObjRead.ObjGroup();
          objGroup.name = this.groupName;
          objGroup.mtllib = this.mtllib;
          objModel.addGroup(objGroup);
        }
        this.group = ListModule.Find<ObjRead.ObjGroup>(new ObjRead.GroupNameFind { owner = this }, this.groups);
        return this.group;
      }
    }
    /// <summary>
    /// Reads the OBJ file line by line, loading any mtllib file at once. It then runs the normal
    /// and tangent passes over every group and, if requested, creates the buffers.
    /// </summary>
    public void LoadObjModel([OptionalArgument] FSharpOption<bool> bCreateVBO)
    {
      ObjRead.ObjModel objModel = this;
      // Whether buffers are created right after loading; the default is no, which leaves CreateVbo
      // for the caller.
      bool flag = Operators.DefaultArg<bool>(bCreateVBO, false);
      using StreamReader streamReader1 = new StreamReader(this.fileName);
      // True while consecutive face lines go to the same group, so the group lookup runs once per
      // run of faces; a "g" line resets it.
      bool flag1 = false;
      while (!streamReader1.EndOfStream)
      {
        string str = streamReader1.ReadLine();
        if (ObjRead.startsWith("mtllib ").Invoke(str))
        {
          this.mtllib = objModel.GetLineValue(str, (FSharpOption<string>) null);
          ObjRead.ObjMaterial objMaterial = new ObjRead.ObjMaterial();
          objMaterial.name = this.mtllib;
          using StreamReader streamReader2 = new StreamReader(Path.Combine(Path.GetDirectoryName(this.fileName), this.mtllib));
          while (!streamReader2.EndOfStream)
          {
            string str2 = streamReader2.ReadLine();
            if (str2 != null)
            {
              if (ObjRead.startsWith("newmtl ").Invoke(str2))
              {
                // Each newmtl starts a new item, and the lines after it fill that item until the
                // next newmtl.
                objMaterial.current = new ObjRead.ObjMaterialItem();
                objMaterial.current.name = objModel.GetLineValue(str2, (FSharpOption<string>) null);
                objMaterial.items.Add(objMaterial.current);
              }
              else if (ObjRead.startsWith("ka ").Invoke(str2))
                objMaterial.current.ambient = objModel.GetLineFloatArray(str2);
              else if (ObjRead.startsWith("kd ").Invoke(str2))
                objMaterial.current.diffuse = objModel.GetLineFloatArray(str2);
              else if (ObjRead.startsWith("ks ").Invoke(str2))
                objMaterial.current.specular = objModel.GetLineFloatArray(str2);
              else if (ObjRead.startsWith("ke ").Invoke(str2))
                objMaterial.current.emissive = objModel.GetLineFloatArray(str2);
              else if (ObjRead.startsWith("map_Kd ").Invoke(str2))
                objMaterial.current.diffuseMap = objModel.GetLineValue(str2, (FSharpOption<string>) null);
              else if (ObjRead.startsWith("map_Ks ").Invoke(str2))
                objMaterial.current.specularMap = objModel.GetLineValue(str2, (FSharpOption<string>) null);
              else if (ObjRead.startsWith("map_bump ").Invoke(str2))
                objMaterial.current.bumpMap = objModel.GetLineValue(str2, (FSharpOption<string>) null);
              else if (ObjRead.startsWith("Ns ").Invoke(str2))
              {
                float num = objModel.GetLineFloatArray(str2)[0];
                objMaterial.current.shiness = num;
                continue;
              }
            }
          }
          streamReader2.Close();
          // One ObjMaterial is added per mtllib line, named by that line, so several libraries can
          // coexist.
          objModel.materials.Add(objMaterial);
        }
        else if (str != null)
        {
          // usemtl goes through CurrentGroup, so it applies to the group named by the last "g"
          // line, creating it if needed.
          if (ObjRead.startsWith("usemtl ").Invoke(str))
            objModel.CurrentGroup.usemtl = objModel.GetLineValue(str, (FSharpOption<string>) null);
          else if (ObjRead.startsWith("g ").Invoke(str))
          {
            this.groupName = objModel.GetLineValue(str, (FSharpOption<string>) null);
            flag1 = false;
          }
          else if (ObjRead.startsWith("vn ").Invoke(str))
          {
            float[] lineFloatArray = objModel.GetLineFloatArray(str);
            objModel.normals.Add(new Vector3(lineFloatArray[0], lineFloatArray[1], lineFloatArray[2]));
          }
          else if (ObjRead.startsWith("vt ").Invoke(str))
          {
            float[] lineFloatArray = objModel.GetLineFloatArray(str);
            objModel.texcoords.Add(new Vector2(lineFloatArray[0], lineFloatArray[1]));
          }
          else if (ObjRead.startsWith("v ").Invoke(str))
          {
            float[] lineFloatArray = objModel.GetLineFloatArray(str);
            objModel.positions.Add(new Vector3(lineFloatArray[0], lineFloatArray[1], lineFloatArray[2]));
          }
          else if (ObjRead.startsWith("f ").Invoke(str))
          {
            // flag1 is true only after a face line already went through CurrentGroup, so group is
            // already set for this run.
            if (flag1)
              this.group.AddFace(objModel.GetLineValue(str, (FSharpOption<string>) null));
            else
              objModel.CurrentGroup.AddFace(objModel.GetLineValue(str, (FSharpOption<string>) null));
            flag1 = true;
          }
          else
            PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, Unit>>(Console.Out, new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("%s")).Invoke("---------" + str);
        }
      }
      streamReader1.Close();
      // One (count, sum) slot per position index, shared by all groups, so a position used by
      // faces in several groups is averaged over all of them.
      Tuple<float, Vector3>[] pIndN = ArrayModule.Create<Tuple<float, Vector3>>(objModel.positions.Count, new Tuple<float, Vector3>(0.0f, Vector3.Zero));
      Tuple<float, Vector3>[] pIndT = ArrayModule.Create<Tuple<float, Vector3>>(objModel.positions.Count, new Tuple<float, Vector3>(0.0f, Vector3.Zero));
      // Every group must finish the prepare pass before any is averaged, because a position's sum
      // is complete only once all faces touching it have added to it.
      ListModule.Iterate<ObjRead.ObjGroup>(new ObjRead.GroupPrepare { owner = this, pIndN = pIndN, pIndT = pIndT }, this.groups);
      ListModule.Iterate<ObjRead.ObjGroup>(new ObjRead.GroupFinish { owner = this, pIndN = pIndN, pIndT = pIndT }, this.groups);
      // The clear has to come after both passes: fillVertex reads these lists, and GroupFinish
      // checks normals.Count the same way GroupPrepare did.
      objModel.positions.Clear();
      objModel.normals.Clear();
      objModel.texcoords.Clear();
      if (!flag)
        return;
      objModel.CreateVbo();
    }
    /// <summary>
    /// Calls CreateVBO on each group in list order; needs a current OpenGL context.
    /// </summary>
    public void CreateVbo()
    {
      ListModule.Iterate<ObjRead.ObjGroup>(new ObjRead.CreateVboFunc(), this.groups);
    }
    public void DrawVbo()
    {
      ListModule.Iterate<ObjRead.ObjGroup>(new ObjRead.DrawVboFunc(), this.groups);
    }
    /// <summary>
    /// Splits on single spaces, drops the first token as the keyword, and removes empty tokens, so
    /// "v  1 2" gives ["1","2"]. A line with no space comes back whole as a single item.
    /// </summary>
    internal string[] getLineValue(string line)
    {
      string[] strArray = line.Split(new char[1]
      {
        ' '
      });
      int length = strArray.Length;
      if (strArray.Length <= 1)
        return new string[1]
        {
          line
        };
      ObjRead.NonEmptyToken local = new ObjRead.NonEmptyToken();
      string[] fromSlice = ArrayModule.GetSubArray<string>(strArray, 1, length - 1 - 1 + 1);
      return ArrayModule.Filter<string>((FSharpFunc<string, bool>) local, fromSlice);
    }
    /// <summary>
    /// Parses with NumberStyles.Float, which accepts exponents such as "1e-3".
    /// </summary>
    internal float strToFloat(string str)
    {
      float value = 0f;
      Tuple<bool, float> tuple = new Tuple<bool, float>(float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out value), value);
      bool flag = tuple.Item1;
      double num = (double) tuple.Item2;
      // Returns NaN when parsing fails, so the bad value carries into the geometry without an
      // exception. The invariant culture keeps "." as the decimal point on any system locale.
      return !flag ? float.NaN : (float) num;
    }
  }

  /// <summary>
  /// Predicate for ListModule.Exists in CurrentGroup; it matches a group whose name equals the
  /// model's groupName.
  /// </summary>
  [Serializable]
  internal class GroupNameMatch : FSharpFunc<ObjRead.ObjGroup, bool>
  {
    public ObjRead.ObjModel owner;

    public override bool Invoke(ObjRead.ObjGroup p)
    {
      return string.Equals(p.name, this.owner.groupName);
    }
  }
  
  /// <summary>
  /// Same test as GroupNameMatch, used for ListModule.Find once the group is known to exist.
  /// </summary>
  [Serializable]
  internal class GroupNameFind : FSharpFunc<ObjRead.ObjGroup, bool>
  {
    public ObjRead.ObjModel owner;

    public override bool Invoke(ObjRead.ObjGroup p)
    {
      return string.Equals(p.name, this.owner.groupName);
    }
  }

  /// <summary>
  /// Holds the text that StartsWith compares against, for the predicate made by startsWith.
  /// </summary>
  [Serializable]
  internal class StartsWithFunc : FSharpFunc<string, bool>
  {
    public string suffix;

    internal StartsWithFunc(string suffix)
    {
      this.suffix = suffix;
    }

    public override bool Invoke(string s)
    {
      // Only leading spaces and tabs are trimmed; the text to match includes its trailing space,
      // so "v " does not match "vn 0 1 0".
      return s.TrimStart(new char[2] { ' ', '\t' }).StartsWith(this.suffix, StringComparison.OrdinalIgnoreCase);
    }
  }

  /// <summary>
  /// Per-face step of GroupPrepare: fills every corner from the shared lists and, for automatic
  /// normals, adds the face normal to each corner's position slot.
  /// </summary>
  [Serializable]
  internal sealed class FaceNormalAccumulator
  {
    public ObjRead.ObjModel owner;
    public Tuple<float, Vector3>[] pIndN;

    internal void Invoke(ObjRead.ObjFace obj)
    {
      ObjRead.VertexAttribute[] vertices = obj.Vectexs;
      for (int index = 0; index < vertices.Length; ++index)
        ObjRead.fillVertex(this.owner, vertices[index]);
      // Face normals are made only when automatic normals are on and the file had no vn lines.
      if (this.owner.isAutoNormal && this.owner.normals.Count < 1)
      {
        // Cross of (v1-v0) and (v2-v1), not normalized, so larger faces weigh more in the sum. For
        // v0=(0,0,0), v1=(1,0,0), v2=(1,1,0) it is (1,0,0)×(0,1,0) = (0,0,1). For quads the
        // repeated corners 0 and 2 are added twice.
        Vector3 faceNormal = Vector3.Cross(Vector3.Subtract(obj.Vectexs[1].position, obj.Vectexs[0].position), Vector3.Subtract(obj.Vectexs[2].position, obj.Vectexs[1].position));
        vertices = obj.Vectexs;
        for (int index = 0; index < vertices.Length; ++index)
          ObjRead.addFaceNormal(this.pIndN, faceNormal, vertices[index]);
      }
    }
  }

  /// <summary>
  /// Finds the ObjMaterial whose name equals the group's mtllib.
  /// </summary>
  [Serializable]
  internal sealed class MaterialNameMatch
  {
    public ObjRead.ObjGroup p;

    public MaterialNameMatch(ObjRead.ObjGroup p)
    {
      this.p = p;
    }

    internal bool Invoke(ObjRead.ObjMaterial obj)
    {
      return string.Equals(obj.name, this.p.mtllib);
    }
  }

  /// <summary>
  /// Finds the material item whose name equals the group's usemtl.
  /// </summary>
  [Serializable]
  internal sealed class MaterialItemMatch
  {
    public ObjRead.ObjGroup p;

    public MaterialItemMatch(ObjRead.ObjGroup p)
    {
      this.p = p;
    }

    internal bool Invoke(ObjRead.ObjMaterialItem obj)
    {
      return string.Equals(obj.name, this.p.usemtl);
    }
  }

  /// <summary>
  /// Per-face tangent step: computes one tangent from the first three corners' positions and
  /// texcoords and adds it to every corner's slot.
  /// </summary>
  [Serializable]
  internal sealed class FaceTangentAccumulator
  {
    public Tuple<float, Vector3>[] pIndT;

    public FaceTangentAccumulator(Tuple<float, Vector3>[] pIndT)
    {
      this.pIndT = pIndT;
    }

    internal void Invoke(ObjRead.ObjFace obj)
    {
      Vector3 edge1 = obj.Vectexs[1].position - obj.Vectexs[0].position;
      Vector3 edge2 = obj.Vectexs[2].position - obj.Vectexs[0].position;
      Vector2 deltaUv1 = obj.Vectexs[1].texcoord - obj.Vectexs[0].texcoord;
      Vector2 deltaUv2 = obj.Vectexs[2].texcoord - obj.Vectexs[0].texcoord;
      // Tangent from the UV-to-edge relation. For edge1=(1,0,0), edge2=(0,1,0), ΔUV1=(1,0),
      // ΔUV2=(0,1) the divisor is 1·1−0·0 = 1, giving (1,0,0). It relies on texcoords already
      // filled by FaceNormalAccumulator earlier in the same pass.
      Vector3 tangent = (deltaUv2.Y * edge1 - deltaUv1.Y * edge2) / (deltaUv1.X * deltaUv2.Y - deltaUv1.Y * deltaUv2.X);
      ObjRead.VertexAttribute[] vertices = obj.Vectexs;
      for (int index = 0; index < vertices.Length; ++index)
        ObjRead.addTangent(this.pIndT, tangent, vertices[index]);
    }
  }

  /// <summary>
  /// First pass per group: fills vertices and sums normals, attaches the material, then sums
  /// tangents.
  /// </summary>
  [Serializable]
  internal class GroupPrepare : FSharpFunc<ObjRead.ObjGroup, Unit>
  {
    public ObjRead.ObjModel owner;
    public Tuple<float, Vector3>[] pIndN;
    public Tuple<float, Vector3>[] pIndT;

    public override Unit Invoke(ObjRead.ObjGroup p)
    {
      // This has to run before the tangent step, since that step reads the positions and texcoords
      // it copies in.
      p.faces.ForEach(new Action<ObjRead.ObjFace>(new ObjRead.FaceNormalAccumulator { owner = this.owner, pIndN = this.pIndN }.Invoke));
      // The material is attached only when both the library name and the item name match.
      ObjRead.ObjMaterial material = this.owner.materials.Find(new Predicate<ObjRead.ObjMaterial>(new ObjRead.MaterialNameMatch(p).Invoke));
      if (material != null)
      {
        ObjRead.ObjMaterialItem item = material.items.Find(new Predicate<ObjRead.ObjMaterialItem>(new ObjRead.MaterialItemMatch(p).Invoke));
        if (item != null)
        {
          p.material = item;
          p.path = Path.GetDirectoryName(this.owner.fileName);
          p.isHaveMaterial = true;
        }
      }
      // Runs unless the bump map name is exactly the empty string; a null name does not count as
      // empty here.
      if (!string.Equals(p.material.bumpMap, ""))
        p.faces.ForEach(new Action<ObjRead.ObjFace>(new ObjRead.FaceTangentAccumulator(this.pIndT).Invoke));
      return null;
    }
  }

  /// <summary>
  /// Per-face step of GroupFinish that writes the averaged normal into every corner.
  /// </summary>
  [Serializable]
  internal sealed class NormalAverager
  {
    public Tuple<float, Vector3>[] pIndN;

    public NormalAverager(Tuple<float, Vector3>[] pIndN)
    {
      this.pIndN = pIndN;
    }

    internal void Invoke(ObjRead.ObjFace obj)
    {
      ObjRead.VertexAttribute[] vertices = obj.Vectexs;
      for (int index = 0; index < vertices.Length; ++index)
        ObjRead.averageNormal(this.pIndN, vertices[index]);
    }
  }

  /// <summary>
  /// Per-face step of GroupFinish that writes the averaged tangent into every corner.
  /// </summary>
  [Serializable]
  internal sealed class TangentAverager
  {
    public Tuple<float, Vector3>[] pIndT;

    public TangentAverager(Tuple<float, Vector3>[] pIndT)
    {
      this.pIndT = pIndT;
    }

    internal void Invoke(ObjRead.ObjFace obj)
    {
      ObjRead.VertexAttribute[] vertices = obj.Vectexs;
      for (int index = 0; index < vertices.Length; ++index)
        ObjRead.averageTangent(this.pIndT, vertices[index]);
    }
  }

  /// <summary>
  /// Second pass per group. It uses the same conditions as GroupPrepare, so it averages only the
  /// slots that pass filled.
  /// </summary>
  [Serializable]
  internal class GroupFinish : FSharpFunc<ObjRead.ObjGroup, Unit>
  {
    public ObjRead.ObjModel owner;
    public Tuple<float, Vector3>[] pIndN;
    public Tuple<float, Vector3>[] pIndT;

    public override Unit Invoke(ObjRead.ObjGroup p)
    {
      if (this.owner.isAutoNormal && this.owner.normals.Count < 1)
        p.faces.ForEach(new Action<ObjRead.ObjFace>(new ObjRead.NormalAverager(this.pIndN).Invoke));
      if (!string.Equals(p.material.bumpMap, ""))
        p.faces.ForEach(new Action<ObjRead.ObjFace>(new ObjRead.TangentAverager(this.pIndT).Invoke));
      return null;
    }
  }

  /// <summary>
  /// Adapter so ListModule.Iterate can call CreateVBO on each group.
  /// </summary>
  [Serializable]
  internal class CreateVboFunc : FSharpFunc<ObjRead.ObjGroup, Unit>
  {
    internal CreateVboFunc()
    {
    }

    public override Unit Invoke(ObjRead.ObjGroup p)
    {
      p.CreateVBO();
      return null;
    }
  }

  /// <summary>
  /// Adapter so ListModule.Iterate can call DrawVBO on each group.
  /// </summary>
  [Serializable]
  internal class DrawVboFunc : FSharpFunc<ObjRead.ObjGroup, Unit>
  {
    internal DrawVboFunc()
    {
    }

    public override Unit Invoke(ObjRead.ObjGroup p)
    {
      p.DrawVBO();
      return null;
    }
  }

  /// <summary>
  /// Token filter for getLineValue: keeps a token unless it is null, empty, or a single space.
  /// </summary>
  [Serializable]
  internal class NonEmptyToken : FSharpFunc<string, bool>
  {
    internal NonEmptyToken()
    {
    }

    public override bool Invoke(string p)
    {
      return !string.Equals(p, (string) null) && !string.Equals(p, " ") && !string.Equals(p, "");
    }
  }
}
