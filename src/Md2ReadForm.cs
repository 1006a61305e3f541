/*
 * Opens an OpenTK window that draws an animated model from Md2Read through a Cg vertex and
 * fragment program, then draws three coloured axis lines. The constructor creates the camera, the
 * Cg context and the model. OnLoad loads the model, builds both programs and sets the fixed light
 * colours. OnResize puts a perspective matrix on the fixed-function projection stack, and
 * OnRenderFrame reads it back every frame to build the mvp matrices it uploads. OnUpdateFrame
 * advances the animation frame and passes keyboard and mouse input to the camera, and OnUnload
 * releases the Cg context.
 */
using System;
using System.Drawing;
using Microsoft.FSharp.Core;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using CgContext = Common.CgContext;

[CompilationMapping(SourceConstructFlags.Module)]
public static partial class Md2ReadForm
{
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class Md2ReadWindow : GameWindow
    {
        internal Common.UICamera caram;

        internal CgContext cgContext;

        internal Vector3 lightPosition;

        internal string modelPath;

        internal Md2Read.Md2Model model;

        /// <summary>
        /// The skin, when given, is a file name beside the model file. Shaders are looked up
        /// beside the executable.
        /// </summary>
        public Md2ReadWindow(string file, string skin = null)
        {
            caram = new Common.UICamera();
            cgContext = new CgContext();
            // This holds the executable's directory, not the model's; OnLoad appends the shader
            // paths to it.
            modelPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            model = new Md2Read.Md2Model(file, skin);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            GL.ClearColor(Color.MidnightBlue);
            GL.Enable(EnableCap.DepthTest);
            // The model is loaded before the programs are built, so model data exists before the
            // first frame.
            model.LoadModel();
            cgContext.CreateVectexProgram(modelPath + "\\Data\\Shaders\\v2.cg", "v_main");
            cgContext.CreateFragmentProgram(modelPath + "\\Data\\Shaders\\f2.cg", "f_main");
            // globalAmbient and lightColor are set only here, so they keep these values in every
            // frame.
            cgContext.FragmentParameter("globalAmbient").Set(new float[]
            {
                0.9f,
                0.9f,
                0.9f
            });
            cgContext.FragmentParameter("lightColor").Set(new float[]
            {
                0.95f,
                0.95f,
                0.95f
            });
            caram.Transelt(3.0, 5.0, -20.0);
        }

        protected override void OnRenderFrame(FrameEventArgs e)
        {
            base.OnRenderFrame(e);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            // The view is rebuilt every frame from the camera, which OnUpdateFrame moves.
            Matrix4 viewMatrix = Matrix4.LookAt(caram.Eye, caram.Target, Vector3.UnitY);
            model.Translation = new Vector3(0f, 0f, 50f);
            model.Rotate = new Vector3(0f, 1f, 0f);
            // 0.75 times pi is about 2.356 radians, or 135 degrees, about the Y axis given by
            // Rotate.
            model.RotateAngle = (float)(Math.PI * 0.75);
            Matrix4 modelMatrix = model.ModelMatrix;
            // The model, view and projection matrices are each transposed before they are
            // multiplied, so Mult(proj, Mult(view, model)) composes them as projection times view
            // times model for the shader.
            modelMatrix.Transpose();
            viewMatrix.Transpose();
            Matrix4 viewModelMatrix = Matrix4.Mult(viewMatrix, modelMatrix);
            cgContext.EnableProfile();
            Matrix4 projMatrix = Matrix4.Identity;
            // This reads back the matrix that OnResize loaded into the projection stack, so the
            // frame depends on OnResize having run.
            GL.GetFloat(GetPName.ProjectionMatrix, out projMatrix);
            projMatrix.Transpose();
            Matrix4 mvp = Matrix4.Mult(projMatrix, viewModelMatrix);
            cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(mvp));
            // The eye and light positions go through the model's inverse matrix, which puts them
            // in the same space as the untransformed vertex data.
            Vector3 localEyePosition = Vector3.TransformPosition(caram.Eye, model.InvertMatrix);
            CgNet.GL.CgGLParameter.Set(cgContext.FragmentParameter("eyePosition"), localEyePosition);
            Vector3 localLightPosition = Vector3.TransformPosition(lightPosition, model.InvertMatrix);
            CgNet.GL.CgGLParameter.Set(cgContext.FragmentParameter("lightPosition"), localLightPosition);
            cgContext.FragmentParameter("shininess").Set(20f);
            cgContext.FragmentParameter("Ka").Set(new float[]
            {
                0.9f,
                0.9f,
                0.9f
            });
            cgContext.FragmentParameter("Kd").Set(new float[]
            {
                0.9f,
                0.9f,
                0.9f
            });
            // FrameStep is a pair, and Snd passes only its float half to the vertex program as
            // framstep.
            cgContext.VertexParameter("framstep").Set(Operators.Snd<int, float>(model.FrameStep));
            // The texture is bound and enabled only around model.Render, then disabled again.
            CgNet.GL.CgGLParameter.SetTexture(cgContext.FragmentParameter("dtext"), model.texID);
            CgNet.GL.CgGLParameter.EnableTexture(cgContext.FragmentParameter("dtext"));
            cgContext.UpdateParameter();
            model.Render();
            CgNet.GL.CgGLParameter.DisableTexture(cgContext.FragmentParameter("dtext"));
            // A second mvp is built from the view and a translation to lightPosition, and the
            // light and material parameters are set again for it.
            Matrix4 lightMatrix = Matrix4.CreateTranslation(lightPosition);
            lightMatrix.Transpose();
            Matrix4 lightModelMatrix = Matrix4.Mult(viewMatrix, lightMatrix);
            Matrix4 lightMvpMatrix = Matrix4.Mult(projMatrix, lightModelMatrix);
            cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(lightMvpMatrix));
            cgContext.FragmentParameter("lightPosition").Set(new int[]
            {
                0,
                0,
                -3
            });
            cgContext.FragmentParameter("Ka").Set(new float[]
            {
                0.9f,
                0.9f,
                0.9f
            });
            cgContext.FragmentParameter("Kd").Set(new float[]
            {
                0.9f,
                0.9f,
                0.9f
            });
            cgContext.UpdateParameter();
            // The axes use projection times view with no model matrix, so they stay fixed in world
            // space at the origin.
            lightMatrix = Matrix4.Mult(projMatrix, viewMatrix);
            cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(lightMatrix));
            cgContext.FragmentParameter("lightPosition").Set(new int[]
            {
                3,
                3,
                3
            });
            cgContext.UpdateParameter();
            // The three lines run 1000 units along X in black, Y in white and Z in red, all still
            // drawn with the Cg profile enabled.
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
            cgContext.DisableProfile();
            SwapBuffers();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            GL.Viewport(0, 0, base.Width, base.Height);
            // The height is clamped to 1 so a minimized window cannot divide by zero. For example,
            // an 800 by 0 window gives an aspect ratio of 800.
            float aspectRatio = (float)base.Width / (float)Math.Max(base.Height, 1);
            // A 45 degree field of view; with near 0.1 and far 1000 the axes of length
            // 1000 from the origin can clip at the far plane.
            Matrix4 matrix = Matrix4.CreatePerspectiveFieldOfView(MathHelper.PiOver4, aspectRatio, 0.1f, 1000f);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(ref matrix);
        }

        protected override void OnUpdateFrame(FrameEventArgs e)
        {
            base.OnUpdateFrame(e);
            // The frame advances 5 units per second of update time. At 60 updates per second each
            // step adds about 0.083.
            model.CurrentFrame += (float)e.Time * 5f;
            caram.UIChange(base.Keyboard, base.Mouse);
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
            // The base unload runs first, and the Cg context is released after it.
            cgContext.Unload();
        }
    }
}
