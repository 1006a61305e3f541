using System;
using System.IO;
using OpenTK;
using OpenTK.Graphics.OpenGL;

/// <summary>
/// Runs a viewer window under the test's own thread and hands its GL context to a check.
/// </summary>
static class Frames
{
    /// <summary>
    /// Calls frame(n) at the start of every rendered frame, n counting from 0, with the window's
    /// context current; the window closes after the frame for which it answers true.
    /// </summary>
    public static void Run(GameWindow window, Func<int, bool> frame)
    {
        using (window)
        {
            int count = 0;
            window.RenderFrame += (sender, e) => { if (frame(count++)) window.Exit(); };
            window.Run();
        }
    }

    /// <summary>
    /// The last drawn frame's pixel at (x, y) from the bottom left, as R, G, B, read from the back
    /// buffer before the next frame clears it.
    /// </summary>
    public static byte[] Pixel(int x, int y)
    {
        byte[] rgba = new byte[4];
        GL.ReadBuffer(ReadBufferMode.Back);
        GL.ReadPixels(x, y, 1, 1, PixelFormat.Rgba, PixelType.UnsignedByte, rgba);
        return new[] { rgba[0], rgba[1], rgba[2] };
    }

    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "cgtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Writes an uncompressed 24-bit Targa image of one colour.</summary>
    public static void WriteTga(string path, int width, int height, byte r, byte g, byte b)
    {
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
            writer.Write((short)width);
            writer.Write((short)height);
            writer.Write(new byte[] { 24, 0 });
            for (int i = 0; i < width * height; i++)
                writer.Write(new[] { b, g, r });
        }
    }
}
