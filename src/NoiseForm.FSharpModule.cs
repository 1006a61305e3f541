/*
 * Draws a plane through Cg vertex and fragment programs that receive a 256×256 texture built by a
 * Perlin noise generator and a time value that cycles every second. OnLoad checks the GL version,
 * compiles both programs from the same shader file and uploads the texture. OnUpdateFrame runs a
 * free-flying camera: movement keys, speed keys, a V toggle and right-button drag rotation.
 * OnRenderFrame builds the mvp matrix from the GL projection set in OnResize and the camera's
 * view, then draws the plane with the texture enabled.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using CgNet;
using CgNet.GL;
using System.Drawing;

[CompilationMapping(SourceConstructFlags.Module)]
public static class NoiseForm
{
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    [Serializable]
    public class NoiseWindow : GameWindow
    {
        /// <summary>
        /// offest scales mouse rotation and is changed by Up and Down; offestd is the fixed step
        /// for the movement keys.
        /// </summary>
        internal float offest;
        internal double offestd;
        internal Common.Camera caram;

        /// <summary>
        /// Last sampled mouse position; Vector2.Zero is treated as having no previous sample.
        /// </summary>
        internal Vector2 oldMouseLocation;
        /// <summary>
        /// State of V in the previous update, used to act only on the press edge.
        /// </summary>
        internal bool oldKeyV;

        internal Noise.PerlinNoise pn;
        internal Common.Plane plane;

        internal string modelPath;

        internal Common.CgContext cgContext;
        internal int texture;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            string text = GL.GetString(StringName.Version);
            // The version string begins with major.minor, so indexes 0 and 2 hold single digits:
            // "1.4" gives 1 and 4 and exits, while "2.1" passes because its major is 2.
            int major = text[0] - '0';
            int minor = text[2] - '0';
            if (major <= 1 && minor < 5)
            {
                this.Exit();
            }
            GL.ClearColor(Color.MidnightBlue);
            GL.Enable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Texture2D);

            this.caram.Transelt(0.5, 10.5, 0.0);

            // Both programs come from v4.cg, using different entry functions for the vertex and
            // fragment stages.
            this.cgContext.CreateVectexProgram(this.modelPath + @"\Data\Shaders\v4.cg",
                "main");
            this.cgContext.CreateFragmentProgram(this.modelPath + @"\Data\Shaders\v4.cg",
                "fragmentShader");
            GL.GenTextures(1, out this.texture);

            // Binding first makes the following TexImage2D and TexParameter calls apply to this
            // new texture.
            GL.BindTexture(TextureTarget.Texture2D, this.texture);

            byte[,] data = this.pn.CreateTexture();
            GL.TexImage2D<byte>(TextureTarget.Texture2D, 0,
                PixelInternalFormat.Rgba32f, 256, 256, 0,
                OpenTK.Graphics.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, data);
            // Only level 0 is uploaded, and GL's default minification filter uses mipmaps, so
            // setting Linear is what makes the texture usable.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);

            // The texture is attached to permTexture once here; OnRenderFrame enables it only
            // around the plane's draw.
            CgGLParameter.SetTexture(this.cgContext.VertexParameter("permTexture"), this.texture);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            GL.Viewport(0, 0, base.Width, base.Height);
            float aspectRatio = (float)base.Width / (float)Math.Max(base.Height, 1);
            // Near plane 0.01 and far plane 264, with a 45° field of view.
            Matrix4 projectionMatrix = Matrix4.CreatePerspectiveFieldOfView(MathHelper.PiOver4, aspectRatio, 0.01f, 264f);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(ref projectionMatrix);
        }

        protected override void OnUpdateFrame(FrameEventArgs e)
        {
            base.OnUpdateFrame(e);
            if (base.Keyboard[Key.Escape])
            {
                this.Exit();
            }
            // E/D move along Z, S/F along X, and Space moves up, or down with left Shift; each
            // step is offestd per update, so speed follows the update rate.
            if (base.Keyboard[Key.E])
            {
                this.caram.Transelt(0.0, 0.0, 1.0 * this.offestd);
            }
            if (base.Keyboard[Key.D])
            {
                this.caram.Transelt(0.0, 0.0, -1.0 * this.offestd);
            }
            if (base.Keyboard[Key.S])
            {
                this.caram.Transelt(1.0 * this.offestd, 0.0, 0.0);
            }
            if (base.Keyboard[Key.F])
            {
                this.caram.Transelt(-1.0 * this.offestd, 0.0, 0.0);
            }
            if (base.Keyboard[Key.Space])
            {
                if (!base.Keyboard[Key.ShiftLeft])
                {
                    this.caram.Transelt(0.0, 1.0 * this.offestd, 0.0);
                }
                else
                {
                    this.caram.Transelt(0.0, -1.0 * this.offestd, 0.0);
                }
            }
            if (base.Keyboard[Key.V] && !this.oldKeyV)
            {
                // V toggles the mode once per press, however many update frames it is held.
                this.caram.IsThree = !this.caram.bThree;
            }
            this.oldKeyV = base.Keyboard[Key.V];
            if (base.Keyboard[Key.Up])
            {
                // Dividing by 0.5 adds twice the value, tripling offest each frame Up is held.
                // Down halves it. A zero offest stays zero.
                this.offest += this.offest / 0.5f;
            }
            if (base.Keyboard[Key.Down])
            {
                this.offest -= this.offest * 0.5f;
            }
            if (base.Mouse[MouseButton.Right])
            {
                // A zero stored position only records the current one; later frames rotate by the
                // pixel delta times offest, with Y negated, e.g. 10 pixels right at offest 0.01
                // gives Rotate(0.1, 0).
                if (LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<Vector2>(this.oldMouseLocation, Vector2.Zero))
                {
                    this.oldMouseLocation = new Vector2((float)base.Mouse.X, (float)base.Mouse.Y);
                }
                else
                {
                    float x = (base.Mouse.X - this.oldMouseLocation.X) * this.offest;
                    float y = (base.Mouse.Y - this.oldMouseLocation.Y) * this.offest;
                    this.caram.Rotate(x, -y);
                }
            }
            // Recorded on every update, even with no button held, so a drag measures from the
            // previous frame's position.
            this.oldMouseLocation = new Vector2((float)base.Mouse.X, (float)base.Mouse.Y);
        }

        protected override void OnRenderFrame(FrameEventArgs e)
        {
            base.OnRenderFrame(e);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            Matrix4 viewMatrix = Matrix4.LookAt(this.caram.Eye, this.caram.Target,
                Vector3.UnitY);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadMatrix(ref viewMatrix);
            this.cgContext.EnableProfile();
            // No model matrix is applied, so the plane's vertices go straight through the
            // transposed view and projection.
            Matrix4 viewTransposed = viewMatrix;
            viewTransposed.Transpose();
            Matrix4 projMatrix = Matrix4.Identity;
            GL.GetFloat(GetPName.ProjectionMatrix, out projMatrix);
            projMatrix.Transpose();
            Matrix4 mvp = Matrix4.Mult(projMatrix, viewTransposed);
            this.cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(mvp));
            CgGLParameter.EnableTexture(this.cgContext.VertexParameter("permTexture"));

            DateTime currentTime = DateTime.Now;
            // Millisecond / 200.0 runs smoothly from 0 to just under 5 and wraps each second.
            double value = currentTime.Millisecond / 200.0;
            this.cgContext.VertexParameter("time").Set(value);
            this.plane.Draw();
            CgGLParameter.DisableTexture(this.cgContext.VertexParameter("permTexture"));

            this.cgContext.DisableProfile();
            base.SwapBuffers();
        }

    }
}
