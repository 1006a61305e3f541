/*
 * An OpenTK window that loads an OBJ model into vertex buffers, compiles a Cg vertex and fragment
 * program, and draws a scene each frame. The scene is the model's groups, each with its own
 * material and textures, then two spheres and three coloured axis lines. OnLoad has to run first,
 * because it loads the model, builds the buffers and creates the programs that every frame uses.
 * OnResize loads the projection into fixed-function GL state, and OnRenderFrame reads it back from
 * there. OnUpdateFrame moves the camera from keyboard and mouse input, and the render pass reads
 * that camera state.
 */
using System;
using OpenTK;
using OpenTK.Input;
using OpenTK.Audio;
using OpenTK.Audio.OpenAL;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using CgNet;
using CgNet.GL;
using System.Drawing;
using System.Runtime;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

public static class ObjReadForm
{
  [Serializable]
  public class ObjViewerWindow : GameWindow
  {
    protected override void OnLoad( System.EventArgs e)
    {
      base.OnLoad( e);
      GL.ClearColor(Color.MidnightBlue);
      GL.Enable(EnableCap.DepthTest);
      //Enable default OpenGL states
      GL.EnableClientState(ArrayCap.VertexArray);
      GL.EnableClientState(ArrayCap.TextureCoordArray);
      GL.Enable(EnableCap.Texture2D);
      this.model.LoadObjModel();
      this.model.CreateVbo();
      this.cgContext.CreateVectexProgram((this.modelPath + "\\Data\\Shaders\\v1.cg"),
      "v_main");
      this.cgContext.CreateFragmentProgram((this.modelPath + "\\Data\\Shaders\\f1.cg"),
      "f_main");
      // globalAmbient and lightColor are set only here, so the same values hold for every frame.
      this.cgContext.FragmentParameter("globalAmbient").Set(new float[]
      {
        0.9F,
        0.9F,
        0.9F
      });
      this.cgContext.FragmentParameter("lightColor").Set(new float[]
      {
        0.95F,
        0.95F,
        0.95F
      });
      this.caram.caram.Transelt(3.0, 5.0, -20.0);
    }
    
    protected override void OnRenderFrame( OpenTK.FrameEventArgs e)
    {
      base.OnRenderFrame( e);
      GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
      // setup cg shader
      OpenTK.Matrix4 viewMatrix = OpenTK.Matrix4.LookAt(this.caram.caram.Eye, this.caram.caram.Target, OpenTK.Vector3.UnitY);
      // Translation, axis and angle are set again every frame with the same values, giving a shift
      // of (5,0,0) and a turn of -π/2 about X. Each assignment is followed by getLazyModelMatrix
      // before m and inv are read.
      this.model.translation = new OpenTK.Vector3(5f, 0f, 0f);
      this.model.getLazyModelMatrix();
      this.model.rotate = new OpenTK.Vector3(1f, 0f, 0f);
      this.model.getLazyModelMatrix();
      this.model.rotateAngle = (float)(-Math.PI / 2);
      this.model.getLazyModelMatrix();
      OpenTK.Matrix4 modelMatrix = this.model.m;
      // OpenTK matrices use row vectors, so both are transposed to column form. viewᵀ·modelᵀ
      // equals (model·view)ᵀ, which keeps the composition order right for the shader.
      modelMatrix.Transpose();
      viewMatrix.Transpose();
      OpenTK.Matrix4 viewModelMatrix = OpenTK.Matrix4.Mult(viewMatrix, modelMatrix);
      this.cgContext.EnableProfile();
      OpenTK.Matrix4 projMatrix = Matrix4.Identity;
      // This reads back the perspective that OnResize loaded into the fixed-function projection
      // slot.
      OpenTK.Graphics.OpenGL.GL.GetFloat(GetPName.ProjectionMatrix, out projMatrix);
      projMatrix.Transpose();
      OpenTK.Matrix4 mvp = OpenTK.Matrix4.Mult(projMatrix, viewModelMatrix);
      this.cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(mvp));
      // The eye and the light are moved into the model's object space through its inverse matrix,
      // so the shader lights the model in its own coordinates.
      OpenTK.Vector3 eye = OpenTK.Vector3.TransformPosition(this.caram.caram.Eye, this.model.inv);
      CgGLParameter.Set(this.cgContext.FragmentParameter("eyePosition"), eye);
      OpenTK.Vector3 light = OpenTK.Vector3.TransformPosition(this.lightPosition, this.model.inv);
      CgGLParameter.Set(this.cgContext.FragmentParameter("lightPosition"), light);
      // GroupDrawer runs once for each group in order; the index it receives is not used.
      ListModule.IterateIndexed<ObjRead.ObjGroup>(new ObjReadForm.GroupDrawer { @this = this }, ListModule.OfSeq(this.model.groups));
      // The first sphere is placed at lightPosition, using the same transpose-and-multiply pattern
      // as the model.
      Matrix4 lightMatrix = OpenTK.Matrix4.CreateTranslation(this.lightPosition);
      lightMatrix.Transpose();
      OpenTK.Matrix4 lightModelMatrix = OpenTK.Matrix4.Mult(viewMatrix, lightMatrix);
      OpenTK.Matrix4 lightMvpMatrix = OpenTK.Matrix4.Mult(projMatrix, lightModelMatrix);
      this.cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(lightMvpMatrix));
      // After the groups are drawn, the light position and the Ka and Kd material values are
      // overwritten for the sphere draws.
      this.cgContext.FragmentParameter("lightPosition").Set(new int[]
      {
        0,
        0,
        -3
      });
      this.cgContext.FragmentParameter("Ka").Set(new float[]
      {
        0.9F,
        0.9F,
        0.9F
      });
      this.cgContext.FragmentParameter("Kd").Set(new float[]
      {
        0.9F,
        0.9F,
        0.9F
      });
      // Both sampler parameters are pointed at texture 0 for the spheres.
      CgGLParameter.SetTexture(this.cgContext.FragmentParameter("maptext"), 0);
      CgGLParameter.SetTexture(this.cgContext.FragmentParameter("dtext"), 0);
      this.cgContext.UpdateParameter();
      this.sphere.Draw();
      // sphere1 gets no model matrix, so it sits at the world origin.
      OpenTK.Matrix4 projViewMatrix = OpenTK.Matrix4.Mult(projMatrix, viewMatrix);
      this.cgContext.VertexParameter("mvp").SetMatrix(Common.MatrixToArray1(projViewMatrix));
      this.cgContext.FragmentParameter("lightPosition").Set(new int[]
      {
        3,
        3,
        3
      });
      this.cgContext.UpdateParameter();
      this.sphere1.Draw();
      // The axes are drawn in immediate mode while the Cg profile is still on: X is black, Y is
      // white and Z is red, and each is 1000 units long.
      OpenTK.Graphics.OpenGL.GL.Begin(BeginMode.Lines);
      OpenTK.Graphics.OpenGL.GL.Color3(Color.Black);
      OpenTK.Graphics.OpenGL.GL.Vertex3(OpenTK.Vector3.Zero);
      OpenTK.Graphics.OpenGL.GL.Vertex3((OpenTK.Vector3.UnitX * 1000f));
      OpenTK.Graphics.OpenGL.GL.Color3(Color.White);
      OpenTK.Graphics.OpenGL.GL.Vertex3(OpenTK.Vector3.Zero);
      OpenTK.Graphics.OpenGL.GL.Vertex3((OpenTK.Vector3.UnitY * 1000f));
      OpenTK.Graphics.OpenGL.GL.Color3(Color.Red);
      OpenTK.Graphics.OpenGL.GL.Vertex3(OpenTK.Vector3.Zero);
      OpenTK.Graphics.OpenGL.GL.Vertex3((OpenTK.Vector3.UnitZ * 1000f));
      OpenTK.Graphics.OpenGL.GL.End();
      this.cgContext.DisableProfile();
      SwapBuffers();
    }
    
    protected override void OnResize( System.EventArgs e)
    {
      base.OnResize( e);
      GL.Viewport(0, 0, this.Width, this.Height);
      // A zero height, when the window is minimised, counts as 1, so the ratio stays finite.
      float aspect_ratio = ((float)this.Width) / ((float)Math.Max(this.Height, 1));
      // The 45° field of view is converted to radians, with the near plane at 0.1 and the far
      // plane at 1000.
      OpenTK.Matrix4 perspective = OpenTK.Matrix4.CreatePerspectiveFieldOfView((float)(45f * (Math.PI / 180)), aspect_ratio,
      0.1f, 1000f);
      GL.MatrixMode(MatrixMode.Projection);
      GL.LoadMatrix(ref perspective);
    }
    
    protected override void OnUpdateFrame( OpenTK.FrameEventArgs e)
    {
      base.OnUpdateFrame( e);
      this.caram.UIChange(this.Keyboard, this.Mouse);
    }
    
    protected override void OnUnload( System.EventArgs e)
    {
      base.OnUnload( e);
      // Cg resources are released when the window unloads.
      this.cgContext.Unload();
    }
    
    internal Common.UICamera caram;
    
    internal Common.CgContext cgContext;
    
    internal Common.Sphere sphere;
    
    internal Common.Sphere sphere1;
    
    internal OpenTK.Vector3 lightPosition;
    
    internal System.String modelPath;
    
    internal ObjRead.ObjModel model;
    
    /// <summary>
    /// Shaders are looked up beside the executable; materials and textures beside the model.
    /// </summary>
    public ObjViewerWindow(string file)
    {
      this.caram = new Common.UICamera();
      this.cgContext = new Common.CgContext();
      this.sphere = new Common.Sphere();
      this.sphere1 = new Common.Sphere();
      // This is the directory of the entry executable, not of the model file.
      this.modelPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
      this.model = new ObjRead.ObjModel(file);
    }
  }
  
  [Serializable]
  internal class GroupDrawer : OptimizedClosures.FSharpFunc<Int32, ObjRead.ObjGroup, Unit>
  {
    public ObjReadForm.ObjViewerWindow @this;
    public override Unit Invoke(Int32 i, ObjRead.ObjGroup p)
    {
      // The group's material values are pushed into the fragment program. The diffuse and bump
      // textures are bound and enabled, the parameters are sent with UpdateParameter, and the
      // buffers are drawn. The textures are then disabled so they do not stay on for the sphere
      // draws. The null return stands for F#'s unit value.
      this.@this.cgContext.FragmentParameter("Ke").Set(p.Material.Emissive);
      this.@this.cgContext.FragmentParameter("Ka").Set(p.Material.Ambient);
      this.@this.cgContext.FragmentParameter("Kd").Set(p.Material.Diffuse);
      this.@this.cgContext.FragmentParameter("Ks").Set(p.Material.Specular);
      this.@this.cgContext.FragmentParameter("shininess").Set(p.Material.Shiness);
      CgGLParameter.SetTexture(this.@this.cgContext.FragmentParameter("dtext"), p.Material.DiffuseID);
      CgGLParameter.EnableTexture(this.@this.cgContext.FragmentParameter("dtext"));
      CgGLParameter.SetTexture(this.@this.cgContext.FragmentParameter("maptext"), p.Material.BumpID);
      CgGLParameter.EnableTexture(this.@this.cgContext.FragmentParameter("maptext"));
      this.@this.cgContext.UpdateParameter();
      p.DrawVBO();
      CgGLParameter.DisableTexture(this.@this.cgContext.FragmentParameter("dtext"));
      CgGLParameter.DisableTexture(this.@this.cgContext.FragmentParameter("maptext"));
      return null;
    }
  }
  
}
