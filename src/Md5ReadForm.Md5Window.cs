/*
 * Shows an animated MD5 model in an OpenTK window using only the fixed-function GL matrix stacks,
 * with no shader programs. OnLoad loads the model and places the camera, and OnResize loads the
 * perspective projection. OnUpdateFrame adds elapsed seconds to the model's time and applies input
 * to the camera. OnRenderFrame loads the camera's view as the modelview matrix, draws the model
 * under its own local transform, and then draws three uncoloured axis lines.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;
using OpenTK;
using static Md5File;
using CgNet;
using OpenTK.Graphics.OpenGL;
using System.Drawing;

[CompilationMapping(SourceConstructFlags.Module)]
public static partial class Md5ReadForm
{
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    [Serializable]
    public class Md5Window : OpenTK.GameWindow
    {
        internal Common.UICamera caram;
        internal Vector3 lightPosition;
        internal Md5Model model;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            GL.ClearColor(Color.MidnightBlue);
            GL.Enable(EnableCap.DepthTest);
            GL.PolygonMode(MaterialFace.Front, PolygonMode.Fill);
            this.model.LoadModel();
            // The camera is moved first and then rotated by π through Rotate's first argument.
            this.caram.caram.Transelt(3.0, 50.0, 70.0);
            this.caram.caram.Rotate(Math.PI, 0.0);
        }

        protected override void OnRenderFrame(FrameEventArgs e)
        {
            base.OnRenderFrame(e);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.MatrixMode(MatrixMode.Modelview);
            Vector3 eye = this.caram.caram.Eye;
            Matrix4 modelviewMatrix = Matrix4.LookAt(eye, this.caram.caram.Target, Vector3.UnitY);
            GL.LoadMatrix(ref modelviewMatrix);
            // Push and Pop confine the -90° turn about X and the 5-unit X shift to the model, so
            // the axes drawn afterwards use the plain view matrix.
            GL.PushMatrix();
            GL.Rotate(-90.0, Vector3d.UnitX);
            GL.Translate(new Vector3(5f, 0f, 0f));
            this.model.Render();
            GL.PopMatrix();
            GL.Begin(BeginMode.Lines);
            GL.Vertex3(Vector3.Zero);
            GL.Vertex3(Vector3.UnitX * 1000f);
            GL.Vertex3(Vector3.Zero);
            GL.Vertex3(Vector3.UnitY * 1000f);
            GL.Vertex3(Vector3.Zero);
            GL.Vertex3(Vector3.UnitZ * 1000f);
            GL.End();
            base.SwapBuffers();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            GL.Viewport(0, 0, base.Width, base.Height);
            float aspectRatio = (float)base.Width / (float)Math.Max(base.Height, 1);
            Matrix4 matrix = Matrix4.CreatePerspectiveFieldOfView(MathHelper.PiOver4, aspectRatio, 0.1f, 1000f);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(ref matrix);
        }

        protected override void OnUpdateFrame(FrameEventArgs e)
        {
            base.OnUpdateFrame(e);
            // Model time accumulates real elapsed seconds, so playback speed does not depend on
            // frame rate.
            this.model.CurrentTime += (float)e.Time;
            this.caram.UIChange(base.Keyboard, base.Mouse);
        }
        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
        }
    }
}
