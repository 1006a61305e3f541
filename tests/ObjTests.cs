/*
 * Checks the OBJ reader and viewer on three inputs: a two-group cube with a coloured material and
 * a textured one, a plain OBJ with no materials, and short strings handed to the face, group and
 * loader parsers. The window test draws each group through GroupDrawer and checks that the group's
 * diffuse colour and texture reached the Cg fragment parameters. The last test subdivides an
 * octahedron into a sphere.
 */
using System;
using System.IO;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Xunit;

public class ObjTests
{
    /// <summary>
    /// A cube in two groups of three quads: "front" uses material red, "back" material painted,
    /// whose diffuse map is paint.tga.
    /// </summary>
    static string WriteCube()
    {
        string folder = Frames.NewFolder();
        File.WriteAllText(Path.Combine(folder, "cube.mtl"),
            "newmtl red\nKa 0.1 0 0\nKd 1 0 0\nKs 1 1 1\nNs 30\n\nnewmtl painted\nKd 0.5 0.5 0.5\nmap_Kd paint.tga\n");
        // A 2 x 2 image of one colour serves as the painted material's diffuse map.
        Frames.WriteTga(Path.Combine(folder, "paint.tga"), 2, 2, 0, 128, 255);
        File.WriteAllText(Path.Combine(folder, "cube.obj"), "# cube\nmtllib cube.mtl\n"
            + "v -1 -1 -1\nv 1 -1 -1\nv 1 1 -1\nv -1 1 -1\nv -1 -1 1\nv 1 -1 1\nv 1 1 1\nv -1 1 1\n"
            + "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n"
            + "g front\nusemtl red\nf 1/1 2/2 3/3 4/4\nf 1/1 5/2 8/3 4/4\nf 1/1 2/2 6/3 5/4\n"
            + "g back\nusemtl painted\nf 5/1 6/2 7/3 8/4\nf 2/1 3/2 7/3 6/4\nf 4/1 3/2 7/3 8/4\n");
        return Path.Combine(folder, "cube.obj");
    }

    [Fact]
    public void WindowLoadsGroupsWithTheirMaterialsAndHandsThemToCgWhileDrawing()
    {
        // Created as prog.main.Main creates it for "obj FILE.obj".
        var window = new ObjReadForm.ObjViewerWindow(WriteCube());
        Frames.Run(window, n =>
        {
            if (n < 3) return false;
            // GroupDrawer is run by hand, and the parameters are read right after each call,
            // before the next group overwrites them.
            var drawer = new ObjReadForm.GroupDrawer { @this = window };
            for (int i = 0; i < window.model.Groups.Count; i++)
            {
                ObjRead.ObjGroup group = window.model.Groups[i];
                drawer.Invoke(i, group);
                Assert.Equal(group.Material.Diffuse, window.cgContext.FragmentParameter("Kd").Value);
                Assert.Equal(group.Material.DiffuseID, window.cgContext.FragmentParameter("dtext").Value);
            }
            return true;
        });

        Assert.Equal(new[] { "front", "back" }, window.model.Groups.Select(g => g.Name));
        Assert.Equal(new[] { "red", "painted" }, window.model.Groups.Select(g => g.Material.Name));
        Assert.All(window.model.Groups, g => Assert.NotEqual(0, g.VBO));
        // red has no map_Kd, so its DiffuseID stays 0; painted loaded paint.tga.
        Assert.Equal(0, window.model.Groups[0].Material.DiffuseID);
        Assert.NotEqual(0, window.model.Groups[1].Material.DiffuseID);
        Assert.Equal(16, ((float[])window.cgContext.VertexParameter("mvp").Value).Length);

        // A plain OBJ, no mtllib and no usemtl, draws with the default material.
        string plain = Path.Combine(Frames.NewFolder(), "plain.obj");
        File.WriteAllText(plain, "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
        var plainWindow = new ObjReadForm.ObjViewerWindow(plain);
        Frames.Run(plainWindow, n => n >= 3);
        Assert.NotEqual(0, plainWindow.model.Groups[0].VBO);
        Assert.Equal(new[] { 0.4f, 0.4f, 0.4f }, plainWindow.model.Groups[0].Material.Diffuse);
    }

    [Fact]
    public void FaceVerticesReadEveryFormAndQuadsBecomeTwoTriangles()
    {
        // Each form lists what the three index fields should hold; a missing texture or normal
        // index reads as 0.
        foreach (var form in new[] { Tuple.Create("1", 0, 0), Tuple.Create("1/2", 2, 0), Tuple.Create("1//3", 0, 3), Tuple.Create("1/2/3", 2, 3) })
        {
            var vertex = new ObjRead.VertexAttribute();
            vertex.SetValue(form.Item1);
            Assert.Equal(Tuple.Create(1, form.Item2, form.Item3), Tuple.Create(vertex.PositionIndex, vertex.TexcoordIndex, vertex.NormalIndex));
        }
        var face = new ObjRead.ObjFace();
        face.AddVectex("1 2 3 4");
        // The quad 1 2 3 4 is stored as triangles 1-2-3 and 4-1-3.
        Assert.Equal(new[] { 1, 2, 3, 4, 1, 3 }, face.Vectexs.Select(v => v.PositionIndex));
    }

    [Fact]
    public void InterFormatFollowsTheFloatsPerVertex()
    {
        // Positions alone give V3f, and each present texture or normal index adds T2f or N3f. A
        // tangent on every vertex selects the format with a C4f slot.
        Assert.Equal(InterleavedArrayFormat.V3f, Format("1 2 3", false));
        Assert.Equal(InterleavedArrayFormat.T2fV3f, Format("1/1 2/1 3/1", false));
        Assert.Equal(InterleavedArrayFormat.N3fV3f, Format("1//1 2//1 3//1", false));
        Assert.Equal(InterleavedArrayFormat.T2fN3fV3f, Format("1/1/1 2/1/1 3/1/1", false));
        Assert.Equal(InterleavedArrayFormat.T2fC4fN3fV3f, Format("1/1/1 2/1/1 3/1/1", true));
    }

    static InterleavedArrayFormat Format(string face, bool tangent)
    {
        var group = new ObjRead.ObjGroup();
        group.AddFace(face);
        if (tangent) group.vectexs.ForEach(v => v.Tangent = Vector3.UnitX);
        return group.InterFormat;
    }

    [Fact]
    public void LoaderGroupsFacesComputesNormalsAndMarksBadNumbers()
    {
        string file = Path.Combine(Frames.NewFolder(), "groups.obj");
        // The first face comes before any g line, so it falls into the group named Default.
        File.WriteAllText(file, "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3\ng second\nf 1 3 4\n");
        var model = new ObjRead.ObjModel(file) { IsAutoNormal = true };
        model.LoadObjModel();

        Assert.Equal(new[] { "Default", "second" }, model.Groups.Select(g => g.Name));
        // Corner 1 of face 1 3 4 is vertex 3 at (1, 1, 0). The edges from vertex 1, (1, 1, 0) and
        // (0, 1, 0), cross to (0, 0, 1).
        ObjRead.VertexAttribute corner = model.Groups[1].Faces[0].Vectexs[1];
        Assert.Equal(Vector3.UnitZ, corner.Normal);
        // Vertex 3 belongs to both faces, so LinkFace counts 2.
        Assert.Equal(2, corner.LinkFace);
        // A token that does not parse becomes NaN instead of failing the whole line.
        Assert.Equal(new[] { 1f, float.NaN, 2f }, model.GetLineFloatArray("v 1 x 2"));
    }

    [Fact]
    public void SphereSubdivisionKeepsEveryVertexOnTheRadius()
    {
        var sphere = new Common.Sphere(2f, 2);
        var axes = new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitX, -Vector3.UnitY, -Vector3.UnitZ };
        // Six axis points at radius 2, joined by the eight faces below, form an octahedron.
        var octahedron = axes.Select(a => new Common.T2N3V3(Vector2.Zero, a, a * 2f)).ToArray();
        int[] faces = { 1, 2, 0, 0, 2, 4, 0, 4, 5, 5, 1, 0, 1, 3, 2, 4, 2, 3, 4, 3, 5, 1, 5, 3 };

        Tuple<Common.T2N3V3[], int[]> result = sphere.Sub(octahedron, faces);
        // 8 * 16 * 3 means each of the eight faces ends as 16 triangles of three indices.
        Assert.Equal(8 * 16 * 3, result.Item2.Length);
        // Every vertex in the result is used by at least one index.
        Assert.Equal(result.Item1.Length, result.Item2.Distinct().Count());
        Assert.All(result.Item2, i => Assert.Equal(2f, result.Item1[i].Position.Length, 4));
    }
}
