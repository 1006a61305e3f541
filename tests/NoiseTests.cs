/*
 * Checks the terrain window, the Perlin noise class and the camera. The window test lets frames
 * run until the time handed to Cg has a fractional part. It then reads pixels and the plane's
 * buffers back from OpenGL and checks the heights against noise recomputed here. The other two
 * tests call the noise functions and camera properties directly.
 */
using System;
using System.Drawing;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Xunit;

public class NoiseTests
{
    [Fact]
    public void TerrainWindowDrawsThePlaneAndHandsMvpTimeAndTextureToCg()
    {
        // Created as prog.main.Main creates it with no argument.
        var window = new NoiseForm.NoiseWindow();
        bool terrain = false, smoothTime = false;
        int vertexBytes = 0, indexBytes = 0;
        // Room for the whole vertex buffer: 200 x 200 vertices of 6 floats each.
        float[] vertices = new float[200 * 200 * 6];
        Frames.Run(window, n =>
        {
            // The time the last frame handed over runs in fractions, not in whole 200 ms steps.
            if (n > 0) smoothTime |= (double)window.cgContext.VertexParameter("time").Value % 1 != 0;
            // Waits at least three frames, and up to 500 unless fractional time has already
            // appeared, so a stuck clock shows up as the smoothTime assert.
            if (n < 3 || !smoothTime && n < 500) return false;
            Assert.Equal(new[] { Color.MidnightBlue.R, Color.MidnightBlue.G, Color.MidnightBlue.B }, Frames.Pixel(window.Width / 2, window.Height - 1));
            // Scans every tenth row of the bottom third, in the centre column, for any pixel other
            // than the clear colour.
            for (int y = 0; y < window.Height / 3; y += 10)
            {
                byte[] pixel = Frames.Pixel(window.Width / 2, y);
                terrain |= pixel[0] != Color.MidnightBlue.R || pixel[1] != Color.MidnightBlue.G || pixel[2] != Color.MidnightBlue.B;
            }
            GL.BindBuffer(BufferTarget.ArrayBuffer, window.plane.vboID);
            GL.GetBufferParameter(BufferTarget.ArrayBuffer, BufferParameterName.BufferSize, out vertexBytes);
            // Copies the vertex buffer out, so the heights can be checked after the window has
            // closed.
            GL.GetBufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, new IntPtr(vertices.Length * 4), vertices);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, window.plane.eboID);
            GL.GetBufferParameter(BufferTarget.ElementArrayBuffer, BufferParameterName.BufferSize, out indexBytes);
            return true;
        });

        Assert.True(terrain, "the lower part of the frame is all clear colour");
        Assert.True(smoothTime, "time only took whole values");
        Assert.Equal(16, ((float[])window.cgContext.VertexParameter("mvp").Value).Length);
        Assert.IsType<double>(window.cgContext.VertexParameter("time").Value);
        Assert.NotEqual(0, window.texture);
        Assert.Equal(window.texture, window.cgContext.VertexParameter("permTexture").Value);
        // The plane's grid: 200 x 200 vertices of 6 floats, 199 x 199 quads of 6 indices.
        Assert.Equal(200 * 200 * 6 * 4, vertexBytes);
        Assert.Equal(199 * 199 * 6 * 4, indexBytes);
        // Every height (slot 4) samples one slice of 3D noise, z = ms * 0.1 - 500 for a single
        // clock millisecond ms, across the whole grid.
        var noise = new Noise.PerlinNoise();
        // Forty vertices spaced 997 apart; the last is 38883, still inside the 40000.
        int[] sampled = Enumerable.Range(0, 40).Select(k => k * 997).ToArray();
        // Contains passes if one millisecond value from 0 to 999 reproduces all forty heights
        // exactly.
        Assert.Contains(Enumerable.Range(0, 1000), ms => sampled.All(v =>
            vertices[v * 6 + 4] == (float)noise.Noise3(vertices[v * 6 + 3], vertices[v * 6 + 5], ms * 0.1 - 500.0)));
    }

    [Fact]
    public void PerlinNoiseIsTheSameForEveryInstanceAndStaysInItsRange()
    {
        var first = new Noise.PerlinNoise();
        var second = new Noise.PerlinNoise();
        for (double x = -20; x < 20; x += 0.37)
            for (double y = -20; y < 20; y += 0.41)
            {
                double value = first.Noise2(x, y);
                // Two fresh instances must agree at every sample, so the noise holds no
                // per-instance randomness.
                Assert.Equal(value, second.Noise2(x, y));
                Assert.InRange(value, -1.0, 1.0);
                Assert.Equal(first.Noise3(x, y, x - y), second.Noise3(x, y, x - y));
            }
        Assert.Equal(0.0, first.PerlinNoise2(3.3, 4.4, 0, 4.0, 0.25));

        // Test's grey levels map Noise2 of -1..1 onto 0..256, negative samples included.
        byte[] grey = first.Test();
        for (int k = 0; k < 256 * 256; k += 97)
            Assert.Equal((byte)(first.Noise2(k / 256, k % 256) * 128.0 + 128.0), grey[k * 4]);
    }

    [Fact]
    public void CameraTurnsClampsWrapsAndMovesAlongItsYaw()
    {
        var camera = new Common.Camera();
        camera.YAngle = 0.3;
        camera.IsThree = false;
        // Turning IsThree off with YAngle 0.3 sets ZAngle to π and negates YAngle to -0.3.
        Assert.Equal(Math.PI, camera.ZAngle, 6);
        Assert.Equal(-0.3, camera.YAngle, 6);

        // YAngle is clamped to [-π, π], so 4.0 and -4.0 land on π and -π.
        camera.YAngle = 4.0;
        Assert.Equal(Math.PI, camera.YAngle);
        camera.YAngle = -4.0;
        Assert.Equal(-Math.PI, camera.YAngle);
        // A ZAngle above 2π loses one 2π: 7.0 becomes about 0.717 and 13.0 about 6.717.
        camera.ZAngle = 7.0;
        Assert.Equal(7.0 - 2 * Math.PI, camera.ZAngle, 6);
        camera.ZAngle = 13.0;
        Assert.Equal(13.0 - 2 * Math.PI, camera.ZAngle, 6);

        var walker = new Common.Camera();
        walker.ZAngle = Math.PI / 2;
        // With ZAngle at π/2, a move of 2 along the third axis goes entirely into Origin.X.
        walker.Transelt(0, 0, 2);
        Assert.Equal(2f, walker.Origin.X, 4);
        Assert.Equal(0f, walker.Origin.Z, 4);

        var orbit = new Common.Camera();
        orbit.Origin = new Vector3(1, 2, 3);
        orbit.Length = 5;
        orbit.YAngle = 0.4;
        orbit.IsThree = true;
        // In orbit mode the eye stays Length away from Origin, and Origin is also the target.
        Assert.Equal(5f, (orbit.Eye - orbit.Origin).Length, 4);
        Assert.Equal(orbit.Origin, orbit.Target);
    }
}
