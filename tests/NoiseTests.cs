using System;
using System.Drawing;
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
        bool terrain = false;
        int vertexBytes = 0, indexBytes = 0;
        Frames.Run(window, n =>
        {
            if (n < 3) return false;
            Assert.Equal(new[] { Color.MidnightBlue.R, Color.MidnightBlue.G, Color.MidnightBlue.B }, Frames.Pixel(window.Width / 2, window.Height - 1));
            for (int y = 0; y < window.Height / 3; y += 10)
            {
                byte[] pixel = Frames.Pixel(window.Width / 2, y);
                terrain |= pixel[0] != Color.MidnightBlue.R || pixel[1] != Color.MidnightBlue.G || pixel[2] != Color.MidnightBlue.B;
            }
            GL.BindBuffer(BufferTarget.ArrayBuffer, window.plane.vboID);
            GL.GetBufferParameter(BufferTarget.ArrayBuffer, BufferParameterName.BufferSize, out vertexBytes);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, window.plane.eboID);
            GL.GetBufferParameter(BufferTarget.ElementArrayBuffer, BufferParameterName.BufferSize, out indexBytes);
            return true;
        });

        Assert.True(terrain, "the lower part of the frame is all clear colour");
        Assert.Equal(16, ((float[])window.cgContext.VertexParameter("mvp").Value).Length);
        Assert.IsType<double>(window.cgContext.VertexParameter("time").Value);
        Assert.NotEqual(0, window.texture);
        Assert.Equal(window.texture, window.cgContext.VertexParameter("permTexture").Value);
        // The plane's grid: 200 x 200 vertices of 6 floats, 199 x 199 quads of 6 indices.
        Assert.Equal(200 * 200 * 6 * 4, vertexBytes);
        Assert.Equal(199 * 199 * 6 * 4, indexBytes);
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
                Assert.Equal(value, second.Noise2(x, y));
                Assert.InRange(value, -1.0, 1.0);
                Assert.Equal(first.Noise3(x, y, x - y), second.Noise3(x, y, x - y));
            }
        Assert.Equal(0.0, first.PerlinNoise2(3.3, 4.4, 0, 4.0, 0.25));
    }

    [Fact]
    public void CameraTurnsClampsWrapsAndMovesAlongItsYaw()
    {
        var camera = new Common.Camera();
        camera.YAngle = 0.3;
        camera.IsThree = false;
        Assert.Equal(Math.PI, camera.ZAngle, 6);
        Assert.Equal(-0.3, camera.YAngle, 6);

        camera.YAngle = 4.0;
        Assert.Equal(Math.PI, camera.YAngle);
        camera.YAngle = -4.0;
        Assert.Equal(-Math.PI, camera.YAngle);
        camera.ZAngle = 7.0;
        Assert.Equal(7.0 - 2 * Math.PI, camera.ZAngle, 6);
        camera.ZAngle = 13.0;
        Assert.Equal(13.0 - 2 * Math.PI, camera.ZAngle, 6);

        var walker = new Common.Camera();
        walker.ZAngle = Math.PI / 2;
        walker.Transelt(0, 0, 2);
        Assert.Equal(2f, walker.Origin.X, 4);
        Assert.Equal(0f, walker.Origin.Z, 4);

        var orbit = new Common.Camera();
        orbit.Origin = new Vector3(1, 2, 3);
        orbit.Length = 5;
        orbit.YAngle = 0.4;
        orbit.IsThree = true;
        Assert.Equal(5f, (orbit.Eye - orbit.Origin).Length, 4);
        Assert.Equal(orbit.Origin, orbit.Target);
    }
}
