/*
 * Checks the MD2 reader and viewer against a model built in memory. Model writes a header, texture
 * coordinates, two triangles and per-frame vertex bytes at offsets it computes, and Load writes
 * those bytes to a fresh folder and reads them back. The window test animates this model and
 * checks what reached Cg. The reader tests trace scaling, axis swaps and normal averaging, and
 * check the errors raised for damaged files.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using OpenTK;
using Xunit;

public class Md2Tests
{
    /// <summary>
    /// Triangles start after the 68-byte header and the four texture coordinates, which take two
    /// shorts each, so at byte 84.
    /// </summary>
    const int TrianglesAt = 68 + 4 * 4;

    /// <summary>
    /// Four vertices, two triangles sharing the edge 1-2, three key frames unless told (frame k
    /// moves x by k), a 4 x 4 skin, frame scale (1, 2, 3) and translate (10, 20, 30).
    /// </summary>
    static byte[] Model(int frameCount = 3)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // Each triangle takes six shorts (12 bytes). Each frame takes 40 bytes of scale, translate
        // and a 16-byte name, plus four bytes per vertex. With three frames, frames is 108 and end
        // is 276.
        int frames = TrianglesAt + 2 * 12, end = frames + frameCount * (40 + 4 * 4);
        foreach (int value in new[] { 844121161, 8, 4, 4, 40 + 4 * 4, 0, 4, 4, 2, 0, frameCount, 68, 68, TrianglesAt, frames, end, end })
            writer.Write(value);
        // Texture coordinates are in skin pixels; over the 4 x 4 skin, (2, 0) becomes (0.5, 0).
        foreach (short value in new short[] { 0, 0, 2, 0, 0, 2, 2, 2 })
            writer.Write(value);
        // Vertex indices come first, then texture-coordinate indices: triangles (0, 1, 2) and (1,
        // 3, 2), so vertices 1 and 2 lie on both.
        foreach (short value in new short[] { 0, 1, 2, 0, 1, 2, 1, 3, 2, 1, 3, 2 })
            writer.Write(value);
        for (int k = 0; k < frameCount; k++)
        {
            foreach (float value in new float[] { 1, 2, 3, 10, 20, 30 })
                writer.Write(value);
            writer.Write(new byte[16]);
            // Each vertex is x, y, z and a normal byte; frame 2 puts vertex 3 at (4, 2, 2).
            writer.Write(new byte[] { (byte)k, 0, 0, 0, (byte)(2 + k), 0, 0, 0, (byte)k, 2, 0, 0, (byte)(2 + k), 2, 2, 0 });
        }
        return stream.ToArray();
    }

    static Md2Read.Md2Model Load(byte[] bytes)
    {
        string file = Path.Combine(Frames.NewFolder(), "model.md2");
        File.WriteAllBytes(file, bytes);
        var model = new Md2Read.Md2Model(file);
        model.LoadModel();
        return model;
    }

    [Fact]
    public void WindowAnimatesTheModelAndHandsFrameStepMvpAndSkinToCg()
    {
        string folder = Frames.NewFolder();
        File.WriteAllBytes(Path.Combine(folder, "model.md2"), Model());
        using (var skin = new Bitmap(4, 4))
        {
            using (var graphics = Graphics.FromImage(skin)) graphics.Clear(Color.Orange);
            skin.Save(Path.Combine(folder, "skin.bmp"), ImageFormat.Bmp);
        }
        // Created as prog.main.Main creates it for "md2 FILE.md2 SKIN".
        var window = new Md2ReadForm.Md2ReadWindow(Path.Combine(folder, "model.md2"), "skin.bmp");
        float shown = -1;
        bool wrapped = false;
        Md2Read.Md2Model still = Load(Model(1)), empty = Load(Model(0));
        Frames.Run(window, n =>
        {
            // A one-frame model draws that frame, blended with itself; one with none draws nothing.
            if (n == 0) still.Render();
            if (n == 0) empty.Render();
            if (n > 0)
            {
                // shown holds the CurrentFrame read at the previous callback, and the framstep Cg
                // holds now must be its fractional part; for example, 1.75 gives 0.75.
                Assert.Equal(shown - (float)Math.Floor(shown), (float)window.cgContext.VertexParameter("framstep").Value);
                // A wrap shows as CurrentFrame dropping below a value at or past 2, the last key
                // frame. The 5000-frame cap makes a frozen animation fail instead of hanging.
                wrapped |= shown >= 2f && window.model.CurrentFrame < shown;
            }
            Assert.InRange(window.model.CurrentFrame, 0f, 2.5f);
            shown = window.model.CurrentFrame;
            return wrapped || n > 5000;
        });

        Assert.True(wrapped, "CurrentFrame never wrapped");
        Assert.NotEqual(0, still.Frames[0].VBO);
        Assert.Equal(3, window.model.Frames.Count);
        Assert.Equal(2, window.model.Faces.Count);
        Assert.Equal(16, ((float[])window.cgContext.VertexParameter("mvp").Value).Length);
        Assert.NotEqual(0, window.model.texID);
        Assert.Equal(window.model.texID, window.cgContext.FragmentParameter("dtext").Value);
    }

    [Fact]
    public void ReaderScalesTexCoordsSwapsAxesAndAveragesNormals()
    {
        var model = Load(Model());
        Assert.Equal(Tuple.Create(0.5f, 0f), model.TexCoords[1]);
        Assert.Equal(Tuple.Create(0.5f, 0.5f), model.TexCoords[3]);
        // File (2, 2, 2) with scale (1, 2, 3) and translate (10, 20, 30): z -> y, y -> -z.
        Assert.Equal(new Vector3(12, 36, -24), model.Frames[0].Vectexs[3]);

        // Trace of row 1, vertex 1 of face 0: file (2, 0, 0) scales to (12, 20, 30) and swaps to
        // (12, 30, -20). Its normal is the mean of the two face normals.
        float[,] data = model.Frames[0].DataArray;
        Assert.Equal(6, data.GetLength(0));
        // Row i is corner i % 3 of face i / 3: normal, then position. Vertex 1 sits on both
        // faces, whose normals are (0, -8, 0) and (24, -8, -12).
        Assert.Equal(new float[] { 0, -8, 0, 10, 30, -20 }, Row(data, 0));
        Assert.Equal(new float[] { 12, -8, -6, 12, 30, -20 }, Row(data, 1));
        Assert.Equal(new float[] { 12, -8, -6, 12, 30, -20 }, Row(data, 3));
        Assert.Equal(new float[] { 24, -8, -12, 12, 36, -24 }, Row(data, 4));

        model.CurrentFrame = 3.25f;
        // The integer part picks the key frame and the remainder is the blend step.
        Assert.Equal(Tuple.Create(3, 0.25f), model.FrameStep);
    }

    static float[] Row(float[,] data, int row)
    {
        var values = new float[6];
        for (int i = 0; i < 6; i++) values[i] = data[row, i];
        return values;
    }

    [Fact]
    public void ReaderRejectsTruncatedFilesBadIndicesAndNegativeCounts()
    {
        byte[] bytes = Model();
        // Dropping the last 10 bytes cuts into the final frame's data.
        Assert.Throws<InvalidDataException>(() => Load(bytes.Take(bytes.Length - 10).ToArray()));

        byte[] badIndex = Model();
        // Overwrites the first triangle's first vertex index with 4, one past the last of the four
        // vertices.
        BitConverter.GetBytes((short)4).CopyTo(badIndex, TrianglesAt);
        Assert.Throws<InvalidDataException>(() => Load(badIndex));

        byte[] negative = Model();
        // Offset 24 is the header's seventh int, which is the vertex count in the MD2 layout; here
        // it is set to -1.
        BitConverter.GetBytes(-1).CopyTo(negative, 6 * 4);
        Assert.Throws<InvalidDataException>(() => Load(negative));
    }
}
