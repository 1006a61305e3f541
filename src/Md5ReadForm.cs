using System;
using System.Drawing;
using OpenTK;
using OpenTK.Graphics.OpenGL;

public static partial class Md5ReadForm
{
    [Serializable]
    public class Md5ReadWindow : GameWindow
    {
        internal Vector3 lightPosition = new Vector3();
        internal Common.UICamera caram = new Common.UICamera();
        internal Md5File.Md5Model model;

        /// <summary>
        /// The animation file is resolved beside the mesh file.
        /// </summary>
        public Md5ReadWindow(string meshFile, string animFile)
        {
            model = new Md5File.Md5Model(meshFile, animFile);
        }

        /// <summary>
        /// Loads the model and places the camera, turning it half a turn so it faces back toward
        /// the origin.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            GL.ClearColor(Color.MidnightBlue);
            GL.Enable(EnableCap.DepthTest);
            GL.PolygonMode(MaterialFace.Front, PolygonMode.Fill);

            model.LoadModel();
            caram.Transelt(3.0, 50.0, 70.0);
            caram.Rotate(Math.PI, 0.0);
        }

        protected override void OnRenderFrame(FrameEventArgs e)
        {
            base.OnRenderFrame(e);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.MatrixMode(MatrixMode.Modelview);

            // The view matrix is loaded first, so the model transform and the axes share the same
            // camera.
            Matrix4 mv_matrix = Matrix4.LookAt(caram.Eye, caram.Target, Vector3.UnitY);
            GL.LoadMatrix(ref mv_matrix);
            // The push and pop keep the model's rotation and offset from affecting the axes drawn
            // after it.
            GL.PushMatrix();
            // Turns the model -90 degrees about X and then shifts it 5 units along X before
            // rendering.
            GL.Rotate(-90.0, Vector3d.UnitX);
            GL.Translate(new Vector3(5f, 0f, 0f));
            model.Render();
            GL.PopMatrix();

            // Draws the three world axes from the origin out to 1000 units, which matches the far
            // plane.
            GL.Begin(BeginMode.Lines);
            GL.Vertex3(Vector3.Zero);
            GL.Vertex3(Vector3.UnitX * 1000f);

            GL.Vertex3(Vector3.Zero);
            GL.Vertex3(Vector3.UnitY * 1000f);

            GL.Vertex3(Vector3.Zero);
            GL.Vertex3(Vector3.UnitZ * 1000f);
            GL.End();
            SwapBuffers();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // We can now safely use OpenGL commands within this method.
            GL.Viewport(0, 0, Width, Height);

            // Most applications will want to keep the aspect ratio constant,
            // because stretching or squishing the image generally looks bad.
            // Notice that the exact representation is determined by the rendering device.
            float aspect_ratio = (float)Width / (float)Math.Max(Height, 1);

            // To position things in a 3D world, we need three components:
            // 1) A model matrix (how each object is positioned in the world)
            // 2) A view matrix (how the world is positioned relative to the camera)
            // 3) A projection matrix (how the view of the world is distorted, e.g. perspective)
            // We keep matrices separate for these reasons, which provides good flexibility.

            // Setup a perspective projection
            // Notice that OpenTK provides both radians and degrees versions of its methods.
            // The radians methods are "primary" and the degrees method are "convenience" methods.
            // Converting from radians to degrees and back again is less efficient than just
            // using radians directly, so internally OpenTK uses radians everywhere.
            Matrix4 perpective = Matrix4.CreatePerspectiveFieldOfView((float)(Math.PI / 4.0), aspect_ratio, 0.1f, 1000f);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(ref perpective);
        }

        protected override void OnUpdateFrame(FrameEventArgs e)
        {
            base.OnUpdateFrame(e);
            // Advances the model's animation clock by the seconds elapsed since the last update.
            model.CurrentTime = model.CurrentTime + (float)e.Time;
            caram.UIChange(Keyboard, Mouse);
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
        }
    }
}
