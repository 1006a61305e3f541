/*
 * Shows an animated MD2 model in an OpenTK window, shaded by Cg vertex and fragment programs, with
 * a camera driven by keyboard and mouse. OnLoad loads the model, compiles the two programs from
 * files under modelPath and sets the ambient and light colours once. OnResize loads a perspective
 * matrix into the GL projection stack, and OnRenderFrame reads it back each frame to build the
 * shader's mvp matrix. OnUpdateFrame advances the model's frame counter and the camera, and
 * OnRenderFrame then draws the model followed by three axis lines, all while the Cg profile is
 * enabled.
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

public static partial class Md2ReadForm
{
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    [Serializable]
    public class Md2Window : OpenTK.GameWindow
    {
        /// <summary>
        /// Camera wrapper: UIChange takes keyboard and mouse input each update, and its inner caram
        /// supplies the Eye and Target used for the view matrix.
        /// </summary>
        internal Common.UICamera caram;
        /// <summary>
        /// Holds the vertex and fragment programs; OnLoad must create both before OnRenderFrame
        /// looks up their parameters by name.
        /// </summary>
        internal Common.CgContext cgContext;
        /// <summary>
        /// Light position in world space; each frame it is mapped into model space with model.inv
        /// and also used to translate the light's matrix.
        /// </summary>
        internal Vector3 lightPosition;
        /// <summary>
        /// Root directory for data files; shader paths are formed by appending a
        /// backslash-separated relative path to it.
        /// </summary>
        internal string modelPath;
        internal Md2Read.Md2Model model;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            GL.ClearColor(Color.MidnightBlue);
            GL.Enable(EnableCap.DepthTest);
            this.model.LoadModel();
            // The entry names v_main and f_main must match functions in the shader files, or
            // program creation has nothing to compile.
            this.cgContext.CreateVectexProgram(this.modelPath + @"\Data\Shaders\v2.cg", "v_main");
            this.cgContext.CreateFragmentProgram(this.modelPath + @"\Data\Shaders\f2.cg", "f_main");
            this.cgContext.FragmentParameter("globalAmbient").Set(new float[]
			{
				0.9f,
				0.9f,
				0.9f
			});
            this.cgContext.FragmentParameter("lightColor").Set(new float[]
			{
				0.95f,
				0.95f,
				0.95f
			});
            // Places the camera at its starting offset before the first frame is drawn.
            this.caram.caram.Transelt(3.0, 5.0, -20.0);
        }

        protected override void OnRenderFrame(FrameEventArgs e)
        {
            base.OnRenderFrame(e);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            Vector3 eye = this.caram.caram.Eye;
            Matrix4 viewMatrix = Matrix4.LookAt(eye, this.caram.caram.Target, Vector3.UnitY);
            // Translation, axis and angle are each followed by a refresh of the lazy matrix, and
            // model.m is read only after all three, giving a shift of (0, 0, 50) and a 0.75π
            // (135°) turn about Y.
            this.model.translation = new Vector3(0f, 0f, 50f);
            this.model.getLazyModelMatrix();
            this.model.rotate = new Vector3(0f, 1f, 0f);
            this.model.getLazyModelMatrix();
            this.model.rotateAngle = (float)(Math.PI * 0.75);
            this.model.getLazyModelMatrix();
            Matrix4 modelMatrix = this.model.m;
            // OpenTK matrices use row vectors, so transposing view and model lets Mult(view,
            // model) and then Mult(proj, ...) build the product in P·V·M order.
            modelMatrix.Transpose();
            viewMatrix.Transpose();
            Matrix4 viewModelMatrix = Matrix4.Mult(viewMatrix, modelMatrix);
            this.cgContext.EnableProfile();
            Matrix4 projMatrix = Matrix4.Identity;
            // Reads back the projection loaded in OnResize and combines it with view * model.
            // Identity is only the default before GetFloat overwrites it.
            GL.GetFloat(GetPName.ProjectionMatrix, out projMatrix);
            projMatrix.Transpose();
            Matrix4 mvp = Matrix4.Mult(projMatrix, viewModelMatrix);
            this.cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(mvp));
            // Eye and light are taken into the model's own coordinates with model.inv, so the
            // fragment program receives them in the same space as the model.
            Vector3 eyePosition = Vector3.TransformPosition(this.caram.caram.Eye, this.model.inv);
            CgGLParameter.Set(this.cgContext.FragmentParameter("eyePosition"), eyePosition);
            Vector3 modelLightPosition = Vector3.TransformPosition(this.lightPosition, this.model.inv);
            CgGLParameter.Set(this.cgContext.FragmentParameter("lightPosition"), modelLightPosition);
            this.cgContext.FragmentParameter("shininess").Set(20f);
            this.cgContext.FragmentParameter("Ka").Set(new float[]
			{
				0.9f,
				0.9f,
				0.9f
			});
            this.cgContext.FragmentParameter("Kd").Set(new float[]
			{
				0.9f,
				0.9f,
				0.9f
			});
            this.cgContext.VertexParameter("framstep").Set(this.model.FrameStep.Item2);
            // The texture is enabled only around model.Render and disabled right after, so the
            // axis lines drawn later are not textured.
            CgGLParameter.SetTexture(this.cgContext.FragmentParameter("dtext"), this.model.texID);
            CgGLParameter.EnableTexture(this.cgContext.FragmentParameter("dtext"));
            this.cgContext.UpdateParameter();
            this.model.Render();
            CgGLParameter.DisableTexture(this.cgContext.FragmentParameter("dtext"));
            // Builds P·V·T, where T is a translation to the light position, in the same transposed
            // order as the model's mvp.
            Matrix4 lightMatrix = Matrix4.CreateTranslation(this.lightPosition);
            lightMatrix.Transpose();
            Matrix4 lightModelMatrix = Matrix4.Mult(viewMatrix, lightMatrix);
            Matrix4 lightMvpMatrix = Matrix4.Mult(projMatrix, lightModelMatrix);
            this.cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(lightMvpMatrix));
            this.cgContext.FragmentParameter("lightPosition").Set(new int[]
			{
				0,
				0,
				-3
			});
            this.cgContext.FragmentParameter("Ka").Set(new float[]
			{
				0.9f,
				0.9f,
				0.9f
			});
            this.cgContext.FragmentParameter("Kd").Set(new float[]
			{
				0.9f,
				0.9f,
				0.9f
			});
            this.cgContext.UpdateParameter();
            // The axes use projection·view only, so they stay at the world origin whatever the
            // model's transform.
            Matrix4 projViewMatrix = Matrix4.Mult(projMatrix, viewMatrix);
            this.cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(projViewMatrix));
            this.cgContext.FragmentParameter("lightPosition").Set(new int[]
			{
				3,
				3,
				3
			});
            this.cgContext.UpdateParameter();
            // Three 1000-unit lines from the origin: X black, Y white, Z red.
            GL.Begin(BeginMode.Lines);
            GL.Color3(Color.Black);
            GL.Vertex3(Vector3.Zero);
            GL.Vertex3(Vector3.UnitX * 1000f);
            GL.Color3(Color.White);
            GL.Vertex3(Vector3.Zero);
            GL.Vertex3(Vector3.UnitY * 1000f);
            GL.Color3(Color.Red);
            GL.Vertex3(Vector3.Zero);
            GL.Vertex3(Vector3.UnitZ * 1000f);
            GL.End();
            // The profile is disabled before the swap, so nothing outside this method draws
            // through the Cg programs.
            this.cgContext.DisableProfile();
            base.SwapBuffers();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            GL.Viewport(0, 0, base.Width, base.Height);
            // A height of 0, as when minimized, counts as 1, so the ratio stays finite.
            float aspectRatio = (float)base.Width / (float)Math.Max(base.Height, 1);
            // 45° vertical field of view with near plane 0.1 and far plane 1000, the same length
            // as the axis lines.
            Matrix4 matrix = Matrix4.CreatePerspectiveFieldOfView(MathHelper.PiOver4, aspectRatio, 0.1f, 1000f);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(ref matrix);
        }

        protected override void OnUpdateFrame(FrameEventArgs e)
        {
            base.OnUpdateFrame(e);
            // Frames advance at 5 per second of elapsed time; at 60 updates per second e.Time ≈
            // 0.0167 adds about 0.083 per update.
            this.model.CurrentFrame = this.model.CurrentFrame + (float)e.Time * 5f;
            this.caram.UIChange(base.Keyboard, base.Mouse);
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
            // Releases the Cg programs when the window is closed.
            this.cgContext.Unload();
        }
    }
}
