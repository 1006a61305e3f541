/*
 * Builds a cube face and a spot light inside one frame of a 64 x 64 window, then reads back from
 * OpenGL whether S and T texture coordinate generation is on and what spot cutoff Light1 holds.
 */
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Xunit;

public class CommonTests
{
    [Fact]
    public void CubeTexturePlanesAndSpotLightsReachGL()
    {
        // Both results are copied out of the frame callback, so the asserts run after the window
        // has closed.
        bool texGen = false;
        float cutoff = 0;
        Frames.Run(new GameWindow(64, 64), n =>
        {
            // A textured face's planes stay on for its draw; DrawTexTure turns them off after it.
            new Common.Cube().GenTexture(Vector3.UnitZ, false);
            texGen = GL.IsEnabled(EnableCap.TextureGenS) && GL.IsEnabled(EnableCap.TextureGenT);
            var light = new Common.HLight(LightName.Light1)
            {
                Ambient = new float[] { 0f, 0f, 0f, 1f },
                IsSpot = true,
                SpotDirection = new float[] { 0f, 0f, -1f },
                SpotCutoff = 30f,
            };
            light.Light();
            GL.GetLight(LightName.Light1, LightParameter.SpotCutoff, out cutoff);
            return true;
        });

        Assert.True(texGen, "texture coordinate generation is off");
        Assert.Equal(30f, cutoff);
    }
}
