/*
 * A GameWindow that loads an OBJ model into VBOs and draws it with a Cg vertex and fragment
 * program, then draws two spheres and three axis lines. OnLoad sets GL state, loads the model and
 * compiles both programs, so it must run before any frame is drawn. OnResize writes a perspective
 * matrix into GL's projection matrix, and OnRenderFrame reads it back to build each MVP it hands
 * to the vertex program. OnUpdateFrame passes keyboard and mouse input to the camera, and OnUnload
 * releases the Cg context.
 */
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using static ObjRead;
using CgNet.GL;
using CgNet;
using System.Drawing;

namespace CgTest {
    public static class ObjReadForm {
        [Serializable]
        public class ObjReadWindow : GameWindow {
            internal Common.UICamera caram = default(Common.UICamera);
            internal Common.CgContext cgContext = default(Common.CgContext);
            internal Common.Sphere sphere = default(Common.Sphere);
            internal Common.Sphere sphere1 = default(Common.Sphere);
            /// <summary>
            /// Starts at the origin (the Vector3 default) unless assigned from outside; it places
            /// both the light used for shading and the light sphere.
            /// </summary>
            internal Vector3 lightPosition = default(Vector3);
            /// <summary>
            /// Base directory for the shader files, which are read from its Data\Shaders subfolder.
            /// </summary>
            internal string modelPath;
            internal ObjModel model = default(ObjModel);
            protected override void OnLoad(EventArgs e) {
                base.OnLoad(e);
                GL.ClearColor(Color.MidnightBlue);
                GL.Enable(EnableCap.DepthTest);
                // Vertex and texture-coordinate client arrays stay enabled for the VBO draws made
                // in every frame.
                GL.EnableClientState(ArrayCap.VertexArray);
                GL.EnableClientState(ArrayCap.TextureCoordArray);
                GL.Enable(EnableCap.Texture2D);
                // The model is loaded before CreateVbo, which uploads what was loaded.
                model.LoadObjModel();
                model.CreateVbo();
                /*Tao vertex*/
                cgContext.CreateVectexProgram(modelPath + "\\Data\\Shaders\\v1.cg", "v_main");

                cgContext.CreateFragmentProgram(modelPath + "\\Data\\Shaders\\f1.cg", "f_main");
                // These two light colours are set once here because no frame changes them.
                cgContext.FragmentParameter("globalAmbient").Set(0.9f, 0.9f, 0.9f);
                cgContext.FragmentParameter("lightColor").Set(0.95f, 0.95f, 0.95f);
                // Transelt is given (3, 5, -20) once at load; all later camera moves come from
                // UIChange.
                caram.Transelt(3, 5, -20);
            }
            protected override void OnRenderFrame(FrameEventArgs e) {
                base.OnRenderFrame(e);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                Matrix4 viewMatrix;
                viewMatrix = Matrix4.LookAt(caram.Eye, caram.Target, Vector3.UnitY);
                // Model placement is fixed: shifted 5 units along X and turned by -π/2 (-90°)
                // about the X axis, reassigned every frame.
                model.Translation = new Vector3(5, 0, 0);
                model.Rotate = new Vector3(1, 0, 0);
                model.RotateAngle = (float)(-Math.PI / 2);
                Matrix4 Matrix4_M = model.ModelMatrix;
                // Transposing OpenTK's row-vector matrices gives column-vector order, so products
                // read projection × view × model.
                Matrix4_M.Transpose();
                viewMatrix.Transpose();
                Matrix4 Matrix4_MV = Matrix4.Mult(viewMatrix, Matrix4_M);
                cgContext.EnableProfile();
                Matrix4 projectionMatrix = Matrix4.Identity;
                // Reads back the projection matrix that OnResize loaded.
                GL.GetFloat(GetPName.ProjectionMatrix, out projectionMatrix);
                projectionMatrix.Transpose();
                Matrix4 Matrix4_MVP = Matrix4.Mult(projectionMatrix, Matrix4_MV);
                cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(Matrix4_MVP));
                // The camera and light positions are mapped by the model's inverse matrix into the
                // model's local coordinates before they go to the fragment program.
                Vector3 eye = Vector3.TransformPosition(caram.Eye, model.InvertMatrix);
                
                CgGLParameter.Set(cgContext.FragmentParameter("eyePosition"), eye);
                Vector3 lightPosistion = Vector3.TransformPosition(lightPosition, model.InvertMatrix);
                CgGLParameter.Set(cgContext.FragmentParameter("lightPosition"), lightPosistion);

                // Each group gets its own material and its diffuse and bump textures.
                // UpdateParameter must come before DrawVBO so the group draws with its own values.
                foreach (ObjGroup p in model.Groups) {
                    cgContext.FragmentParameter("Ke").Set(p.Material.Emissive);
                    cgContext.FragmentParameter("Ka").Set(p.Material.Ambient);
                    cgContext.FragmentParameter("Kd").Set(p.Material.Diffuse);
                    cgContext.FragmentParameter("Ks").Set(p.Material.Specular);
                    cgContext.FragmentParameter("shininess").Set(p.Material.Shiness);
                    CgGLParameter.SetTexture(cgContext.FragmentParameter("dtext"), p.Material.DiffuseID);
                    CgGLParameter.EnableTexture(cgContext.FragmentParameter("dtext"));
                    CgGLParameter.SetTexture(cgContext.FragmentParameter("maptext"), p.Material.BumpID);
                    CgGLParameter.EnableTexture(cgContext.FragmentParameter("maptext"));
                    cgContext.UpdateParameter();
                    p.DrawVBO();
                    // Turning both textures off after each group keeps them from staying enabled
                    // for the next draw.
                    CgGLParameter.DisableTexture(cgContext.FragmentParameter("dtext"));
                    CgGLParameter.DisableTexture(cgContext.FragmentParameter("maptext"));
                }

                // The light sphere uses only a translation to lightPosition, so its MVP is
                // projection × view × translation.
                Matrix4 lightTanslate = Matrix4.CreateTranslation(lightPosition);
                lightTanslate.Transpose();
                Matrix4 MatrixLight_MV = Matrix4.Mult(viewMatrix, lightTanslate);
                Matrix4 MatrixLight_MVP = Matrix4.Mult(projectionMatrix, MatrixLight_MV);
                cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(MatrixLight_MVP));
                cgContext.FragmentParameter("lightPosition").Set(0, 0, -3);
                cgContext.FragmentParameter("Ka").Set(0.9f, 0.9f, 0.9f);
                cgContext.FragmentParameter("Kd").Set(0.9f, 0.9f, 0.9f);
                // Texture 0 unbinds both samplers, so the spheres are drawn without textures.
                CgGLParameter.SetTexture(cgContext.FragmentParameter("maptext"), 0);
                CgGLParameter.SetTexture(cgContext.FragmentParameter("dtext"), 0);
                cgContext.UpdateParameter();
                sphere.Draw();

                // With no model matrix, this sphere sits at the world origin and keeps the Ka and
                // Kd set for the light sphere.
                Matrix4 MatrixOrigin_MVP = Matrix4.Mult(projectionMatrix, viewMatrix);
                cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(MatrixOrigin_MVP));
                cgContext.FragmentParameter("lightPosition").Set(3, 3, 3);
                cgContext.UpdateParameter();
                sphere1.Draw();


                // World axes drawn in immediate mode, each 1000 units long to match the far plane:
                // X in black, Y in white and Z in red.
                GL.Begin(BeginMode.Lines);
                GL.Color3(Color.Black);
                GL.Vertex3(Vector3.Zero);
                GL.Vertex3(Vector3.UnitX * 1000);
                GL.Color3(Color.White);
                GL.Vertex3(Vector3.Zero);
                GL.Vertex3(Vector3.UnitY * 1000);
                GL.Color3(Color.Red);
                GL.Vertex3(Vector3.Zero);
                GL.Vertex3(Vector3.UnitZ * 1000);
                GL.End();
                cgContext.DisableProfile();
                SwapBuffers();
            }
            protected override void OnResize(EventArgs e) {
                base.OnResize(e);
                GL.Viewport(0, 0, Width, Height);
                // Math.Max stops a zero height from dividing by zero; for example, 800×600 gives
                // 800 / 600 ≈ 1.333.
                Single aspectRatio = Width / (Single)Math.Max(Height, 1);
                Matrix4 projection;
                // A 45° (π/4) vertical field of view, with the near plane at 0.1 and the far plane
                // at 1000.
                projection = Matrix4.CreatePerspectiveFieldOfView((float)(Math.PI / 4), aspectRatio, 0.1f, 1000);
                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadMatrix(ref projection);
            }
            protected override void OnUpdateFrame(FrameEventArgs e) {
                base.OnUpdateFrame(e);
                // Keyboard and mouse state drive the camera whose Eye and Target build the view
                // matrix in the next frame.
                caram.UIChange(Keyboard, Mouse);
            }

            protected override void OnUnload(EventArgs e) {
                base.OnUnload(e);
                cgContext.Unload();
            }
        }
    }
}
