/*
 * Draws a 200×200 plane through a Cg vertex and fragment program from Data\Shaders\v4.cg beside
 * the entry assembly, feeding it a 256×256 Perlin-noise texture as "permTexture". Each frame it
 * also supplies a model-view-projection matrix and a time value. OnLoad must run before rendering
 * because it loads the programs and uploads the texture. OnResize loads the projection that
 * OnRenderFrame reads back from GL. OnUpdateFrame moves and rotates the shared camera from
 * keyboard and mouse input.
 */
using System;
using System.Drawing;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using CgNet.GL;

public static class NoiseForm
{
    [Serializable]
    public class NoiseWindow : GameWindow
    {
        /// <summary>
        /// Mouse-look gain per pixel. Up triples it each update (offest + offest/0.5) and Down
        /// halves it, so 0.01 becomes 0.03, then 0.015.
        /// </summary>
        internal float offest = 0.01f;
        /// <summary>
        /// Camera step per update for each held movement key, independent of frame time.
        /// </summary>
        internal double offestd = 0.1;
        internal Common.Camera caram = new Common.Camera();

        internal Vector2 oldMouseLocation = new Vector2(0f, 0f);
        internal bool oldKeyV = false;
        internal Noise.PerlinNoise pn = new Noise.PerlinNoise();
        internal Common.Plane plane = new Common.Plane(new Tuple<int, int, float, float>(200, 200, 1.0f, 1.0f));
        internal string modelPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        internal Common.CgContext cgContext = new Common.CgContext();
        internal int texture = 0;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            string version = GL.GetString(StringName.Version);

            // Reads the major and minor digits from a string such as "1.4.0". There 1 <= 1 and 4 <
            // 5, so the window exits. For "2.1" the major test fails and loading continues.
            if (version[0] - '0' <= 1 && version[2] - '0' < 5)
            {
                Exit();
            }

            GL.ClearColor(Color.MidnightBlue);
            GL.Enable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Texture2D);

            caram.Transelt(0.5, 10.5, 0.0);
            cgContext.CreateVectexProgram(modelPath + @"\Data\Shaders\v4.cg", "main");
            cgContext.CreateFragmentProgram(modelPath + @"\Data\Shaders\v4.cg", "fragmentShader");

            GL.GenTextures(1, out texture);
            GL.BindTexture(TextureTarget.Texture2D, texture);
            // The data is read as 256×256 RGBA unsigned bytes, so the array from CreateTexture has
            // to hold 256*256*4 = 262144 bytes.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba32f, 256, 256, 0, PixelFormat.Rgba, PixelType.UnsignedByte, pn.CreateTexture());
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            // Binds the texture to the vertex program's sampler once. OnRenderFrame then only
            // enables and disables it around each draw.
            CgNet.GL.CgGLParameter.SetTexture(cgContext.VertexParameter("permTexture"), texture);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            GL.Viewport(0, 0, Width, Height);
            float aspect_ratio = (float)Width / (float)Math.Max(Height, 1);
            Matrix4 perpective = Matrix4.CreatePerspectiveFieldOfView((float)(Math.PI / 4.0), aspect_ratio, 0.01f, 264f);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(ref perpective);
        }

        protected override void OnUpdateFrame(FrameEventArgs e)
        {
            base.OnUpdateFrame(e);
            if (Keyboard[Key.Escape])
            {
                Exit();
            }

            if (Keyboard[Key.E])
            {
                caram.Transelt(0.0, 0.0, 1.0 * offestd);
            }

            if (Keyboard[Key.D])
            {
                caram.Transelt(0.0, 0.0, -1.0 * offestd);
            }

            if (Keyboard[Key.S])
            {
                caram.Transelt(1.0 * offestd, 0.0, 0.0);
            }

            if (Keyboard[Key.F])
            {
                caram.Transelt(-1.0 * offestd, 0.0, 0.0);
            }

            if (Keyboard[Key.Space])
            {
                if (Keyboard[Key.LShift])
                {
                    caram.Transelt(0.0, -1.0 * offestd, 0.0);
                }
                else
                {
                    caram.Transelt(0.0, 1.0 * offestd, 0.0);
                }
            }

            // This flips once per press, however many updates V stays held.
            if (Keyboard[Key.V] && !oldKeyV)
            {
                caram.IsThree = !caram.IsThree;
            }
            oldKeyV = Keyboard[Key.V];

            if (Keyboard[Key.Up])
            {
                offest = offest + offest / 0.5f;
            }

            if (Keyboard[Key.Down])
            {
                offest = offest - offest * 0.5f;
            }

            if (Mouse[MouseButton.Right])
            {
                // Zero stands for "no previous sample", so that update only records the position.
                // Because the position is stored at the end of every update, this happens only
                // before the first update or with the cursor at the origin.
                if (oldMouseLocation == Vector2.Zero)
                {
                    oldMouseLocation = new Vector2((float)Mouse.X, (float)Mouse.Y);
                }
                else
                {
                    float x = (Mouse.X - oldMouseLocation.X) * offest;
                    float y = (Mouse.Y - oldMouseLocation.Y) * offest;
                    // A 20-pixel drag right at gain 0.01 rotates by 0.2. The vertical delta is
                    // negated before rotating.
                    caram.Rotate(x, -y);
                }
            }

            oldMouseLocation = new Vector2((float)Mouse.X, (float)Mouse.Y);
        }

        protected override void OnUnload(EventArgs e)
        {
            cgContext.Unload();
        }

        protected override void OnRenderFrame(FrameEventArgs e)
        {
            base.OnRenderFrame(e);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            Matrix4 mv_matrix = Matrix4.LookAt(caram.Eye, caram.Target, Vector3.UnitY);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadMatrix(ref mv_matrix);

            cgContext.EnableProfile();
            // OpenTK multiplies row vectors, so the combined transform is mv×P. Transposing each
            // factor and multiplying projection first gives (mv×P) transposed, the column-vector
            // order sent as "mvp".
            Matrix4 mv_matrix_Tranpose = mv_matrix;
            mv_matrix_Tranpose.Transpose();

            Matrix4 pMatrix_Transpose = Matrix4.Identity;
            // Reads back the projection that OnResize loaded, so it reflects the current aspect
            // ratio.
            GL.GetFloat(GetPName.ProjectionMatrix, out pMatrix_Transpose);

            pMatrix_Transpose.Transpose();
            Matrix4 mvp = Matrix4.Mult(pMatrix_Transpose, mv_matrix_Tranpose);
            cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(mvp));
            CgGLParameter.EnableTexture(cgContext.VertexParameter("permTexture"));
            // Millisecond runs 0–999, so time rises from 0 to 4.995 within each second and then
            // wraps to 0.
            double time = DateTime.Now.Millisecond / 200.0;

            cgContext.VertexParameter("time").Set(time);

            plane.Draw();

            // Texture and profile are disabled in the reverse order they were enabled, before
            // swapping buffers.
            CgNet.GL.CgGLParameter.DisableTexture(cgContext.VertexParameter("permTexture"));
            cgContext.DisableProfile();
            SwapBuffers();
        }
    }
}
