/*
 * Checks the MD5 mesh and animation code, both on a box that WriteBox writes to a temporary folder
 * and on animations assembled in memory. The tests cover the window's drawn colour and skinned
 * vertices, and parsing that must not follow the current culture. They also cover how frame
 * components choose between animated values and the base frame, how joints are placed relative to
 * their parent with looped blending, and the bind pose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OpenTK;
using Xunit;

public class Md5Tests
{
    /// <summary>
    /// A box 100 wide whose lower corners hang on joint "origin" and upper corners on joint "top"
    /// at z = 100; the animation moves only top's Tz through 100, 110 and 120 at 24 frames a
    /// second. The mesh's shader line names box.tga, written only when asked for.
    /// </summary>
    static string[] WriteBox(bool texture)
    {
        string folder = Frames.NewFolder();
        var mesh = new StringBuilder("MD5Version 10\ncommandline \"\"\n\nnumJoints 2\nnumMeshes 1\n\njoints {\n"
            + "\t\"origin\"\t-1 ( 0 0 0 ) ( 0 0 0 )\n\t\"top\"\t0 ( 0 0 100 ) ( 0 0 0 )\n}\n\nmesh {\n\tshader \"box.tga\"\n\n\tnumverts 8\n");
        int[,] corners = { { -50, -50 }, { 50, -50 }, { 50, 50 }, { -50, 50 } };
        // Vertex i takes texture coordinates (i % 2, i / 2 % 2) and exactly one weight, the weight
        // with index i.
        for (int i = 0; i < 8; i++)
            mesh.AppendFormat("\tvert {0} ( {1} {2} ) {0} 1\n", i, i % 2, i / 2 % 2);
        mesh.Append("\n\tnumtris 12\n\ttri 0 0 1 2\n\ttri 1 0 2 3\n\ttri 2 4 6 5\n\ttri 3 4 7 6\n");
        for (int a = 0; a < 4; a++)
        {
            int b = (a + 1) % 4;
            // Side a joins lower corners a and b to upper corners b + 4 and a + 4 with two
            // triangles; for a = 3, b wraps to 0.
            mesh.AppendFormat("\ttri {0} {2} {3} {4}\n\ttri {1} {2} {4} {5}\n", 4 + 2 * a, 5 + 2 * a, a, b, b + 4, a + 4);
        }
        mesh.Append("\n\tnumweights 8\n");
        for (int i = 0; i < 8; i++)
            mesh.AppendFormat("\tweight {0} {1} 1 ( {2} {3} 0 )\n", i, i / 4, corners[i % 4, 0], corners[i % 4, 1]);
        mesh.Append("}\n");
        File.WriteAllText(Path.Combine(folder, "box.md5mesh"), mesh.ToString());
        // In the hierarchy, top has flags 4 (the Tz bit) and start index 0, so each frame's single
        // value replaces top's Tz.
        File.WriteAllText(Path.Combine(folder, "box.md5anim"), "MD5Version 10\ncommandline \"\"\n\nnumFrames 3\nnumJoints 2\n"
            + "frameRate 24\nnumAnimatedComponents 1\n\nhierarchy {\n\t\"origin\"\t-1 0 0\n\t\"top\"\t0 4 0\n}\n\nbounds {\n"
            + "\t( -50 -50 0 ) ( 50 50 100 )\n\t( -50 -50 0 ) ( 50 50 110 )\n\t( -50 -50 0 ) ( 50 50 120 )\n}\n\n"
            + "baseframe {\n\t( 0 0 0 ) ( 0 0 0 )\n\t( 0 0 100 ) ( 0 0 0 )\n}\n\n"
            + "frame 0 {\n\t100\n}\n\nframe 1 {\n\t110\n}\n\nframe 2 {\n\t120\n}\n");
        if (texture)
            Frames.WriteTga(Path.Combine(folder, "box.tga"), 4, 4, 200, 60, 30);
        return new[] { Path.Combine(folder, "box.md5mesh"), Path.Combine(folder, "box.md5anim") };
    }

    [Fact]
    public void WindowDrawsTheTexturedMeshSkinnedByTheAnimatedJoint()
    {
        string[] files = WriteBox(true);
        // Created as prog.main.Main creates it for "md5 FILE.md5mesh FILE.md5anim".
        var window = new Md5ReadForm.Md5ReadWindow(files[0], files[1]);
        byte[] centre = null;
        Frames.Run(window, n =>
        {
            // DrawModel's buffers, left bound by CreateVBO, must not take the client arrays.
            if (n == 0) window.model.CreateVBO();
            if (n < 3) return false;
            centre = Frames.Pixel(window.Width / 2, window.Height / 2);
            // This frame is drawn halfway between frames 1 and 2, where top's Tz is 115.
            window.model.CurrentTime = 1.5f / 24;
            return true;
        });

        // The centre pixel must carry the box.tga colour (200, 60, 30), within 2 per channel.
        Assert.InRange(centre[0], 198, 202);
        Assert.InRange(centre[1], 58, 62);
        Assert.InRange(centre[2], 28, 32);
        Md5File.Md5Mesh mesh = window.model.Meshs[0];
        Assert.Equal(new Vector3(-50, -50, 0), mesh.Verts[0].Position);
        // Vertex 4 is corner (-50, -50) on top, so it keeps x = -50 and rises with top to z = 115.
        Assert.Equal(-50f, mesh.Verts[4].Position.X, 3);
        Assert.Equal(115f, mesh.Verts[4].Position.Z, 3);
    }

    [Fact]
    public void ParsersDropQuotesAndParenthesesAndRebuildW()
    {
        Assert.Equal(new[] { "origin", "-1", "0", "1.5", "2" }, Md5File.getLineData("\t\"origin\"\t-1 ( 0 1.5 2 )"));
        // w is rebuilt as -sqrt(1 - x² - y² - z²), so 0.6 gives -0.8. A sum above 1, as for (0.8,
        // 0.8, 0), gives 0.
        Assert.Equal(-0.8f, Md5File.getw(0.6f, 0f, 0f), 5);
        Assert.Equal(0f, Md5File.getw(0.8f, 0.8f, 0f));

        // "." stays the decimal point where the system's culture writes a comma.
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(1.5f, Md5File.getFloat("1.5"));
            Assert.Equal(0.25f, new Md5File.Md5Weight().SetValue("\tweight 0 0 0.25 ( 1 2 3 )").Bias);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void FrameComponentsComeFromTheFlagBitsOrTheBaseFrame()
    {
        var frame = new Md5File.Md5Frame();
        frame.Points.AddRange(Enumerable.Range(0, 13).Select(i => (float)i));
        // Flags 0x29 sets bits 0, 3 and 5 (Tx, Qx and Qz), which take points 10, 11 and 12 in
        // turn. Ty, Tz and Qy come from the base values 2, 3 and 5.
        var info = new Md5File.Md5JointInfo { Flags = 0x29, StartIndex = 10 };
        var component = new Md5File.FrameComponent(frame, info, new Vector3(1, 2, 3), new Quaternion(4, 5, 6, 7));
        Assert.Equal(new float[] { 10, 2, 3, 11, 5, 12 }, Enumerable.Range(0, 6).Select(i => component.Invoke(i)).ToArray());
    }

    [Fact]
    public void SkeletonPlacesChildrenByTheirParentAndBlendsFramesInALoop()
    {
        var animation = new Md5File.Md5Animation { FrameRate = 2 };
        animation.JointInfos.Add(new Md5File.Md5JointInfo { Index = 0, ParentIndex = -1 });
        animation.JointInfos.Add(new Md5File.Md5JointInfo { Index = 1, ParentIndex = 0, Flags = 1 });
        // The parent stands at (5, 0, 0) turned a quarter about Z, which takes +x to -y.
        animation.BaseFrame.SetValue("( 5 0 0 ) ( 0 0 0.70710678 )");
        // The child's base sits 1 along the parent's x. With flags 1 only its Tx is animated,
        // taking each frame's single value of 1, 3 or 5.
        animation.BaseFrame.SetValue("( 1 0 0 ) ( 0 0 0 )");
        foreach (string childX in new[] { "1", "3", "5" })
        {
            var frame = new Md5File.Md5Frame();
            frame.SetValue(childX);
            animation.Frames.Add(frame);
        }
        animation.CreateFrameSkeleton();
        // Frame 1 moves the child to x = 3, which is turned to (0, -3, 0) and added to the parent
        // at (5, 0, 0).
        AssertNear(new Vector3(5, -3, 0), animation.FrameSkeletonList[1][1].Position);

        animation.CurrentTime = 0.75f;
        // At 2 frames a second, 0.75 s is frame 1.5, halfway between x = 3 and x = 5.
        AssertNear(new Vector3(5, -4, 0), animation.GetCurrentFrameSkeleton()[1].Position);
        animation.CurrentTime = 1.25f;
        // 1.25 s is frame 2.5, which blends frame 2 (x = 5) with frame 0 (x = 1) as the loop
        // closes.
        AssertNear(new Vector3(5, -3, 0), animation.GetCurrentFrameSkeleton()[1].Position);
        animation.CurrentTime = 1.5f;
        // Three frames at 2 a second last 1.5 s, so this time wraps back to 0.
        Assert.Equal(0f, animation.CurrentTime);
    }

    [Fact]
    public void BindPosePlacesVerticesByTheMeshJoints()
    {
        string[] files = WriteBox(false);
        // The animation is named by file name alone and is found beside the mesh, as its three
        // loaded frames show.
        var model = new Md5File.Md5Model(files[0], Path.GetFileName(files[1]));
        model.LoadModel();
        Assert.Equal(3, model.Animation.FrameSkeletonList.Count);
        new Md5File.BindPoseMesh(model).Invoke(model.Meshs[0]);
        // In the bind pose, vertex 2 sits on origin at (0, 0, 0) plus corner (50, 50), and vertex
        // 6 sits on top at z = 100.
        Assert.Equal(new Vector3(50, 50, 0), model.Meshs[0].Verts[2].Position);
        Assert.Equal(new Vector3(50, 50, 100), model.Meshs[0].Verts[6].Position);
    }

    static void AssertNear(Vector3 expected, Vector3 actual)
    {
        Assert.True((expected - actual).Length < 1e-4, expected + " != " + actual);
    }
}
