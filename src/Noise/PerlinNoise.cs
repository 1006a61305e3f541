using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using OpenTK;

namespace Noise {
  [Serializable]
  public class PerlinNoise {
    internal int B;
    internal int N;
    internal int BM;
    internal int[] p;
    internal Vector3d[] pg;

    /// <summary>
    /// B lattice points (the texture and Test split row indices by 256), BM the mask, N the
    /// offset that keeps pos positive. p and pg hold B + B + 2 entries, the upper half mirroring
    /// the lower, and are filled here because the noise functions read them without calling init.
    /// </summary>
    public PerlinNoise() {
      this.B = 256;
      this.BM = this.B - 1;
      this.N = 4096;
      this.p = new int[this.B + this.B + 2];
      this.pg = new Vector3d[this.B + this.B + 2];
      this.init();
    }

    public double Noise1(double x) {
      var pos = this.pos(x);
      var i = pos.Item1;
      var j = pos.Item2;
      var t = pos.Item3;
      var t0 = pos.Item4;
      var t1 = pos.Item5;

      var u = t * this.pg[this.p[i]].X;
      var v = t0 * this.pg[this.p[j]].X;

      return this.lerp(t1, u, v);
    }

    public double Noise2(double x, double y) {
      var pos = this.pos(x);
      var i = pos.Item1;
      var j = pos.Item2;
      var t = pos.Item3;
      var t0 = pos.Item4;
      var t1 = pos.Item5;

      var pos_ = this.pos(y);
      var i_ = pos_.Item1;
      var j_ = pos_.Item2;
      var t_ = pos_.Item3;
      var t0_ = pos_.Item4;
      var t1_ = pos_.Item5;

      // p[i] + i_ can be as large as 2*BM, which is why p and pg are sized past B.
      var q = this.pg[p[p[i] + i_]];
      var u = t * q.X + t_ * q.Y;

      var q_ = this.pg[p[p[j] + i_]];
      var v = t0 * q_.X + t_ * q_.Y;

      var a = this.lerp(t1, u, v);

      var q__ = this.pg[p[p[i] + j_]];
      var u_ = t * q__.X + t0_ * q__.Y;

      var q__2 = this.pg[p[p[j] + j_]];
      var v_ = t0 * q__2.X + t0_ * q__2.Y;

      var b = this.lerp(t1, u_, v_);

      return this.lerp(t1_, a, b);
    }

    public double Noise3(double x, double y, double z) {
      var pos = this.pos(x);
      var i = pos.Item1;
      var j = pos.Item2;
      var t = pos.Item3;
      var t0 = pos.Item4;
      var t1 = pos.Item5;

      var pos_ = this.pos(y);
      var i_ = pos_.Item1;
      var j_ = pos_.Item2;
      var t_ = pos_.Item3;
      var t0_ = pos_.Item4;
      var t1_ = pos_.Item5;

      var pos__ = this.pos(z);
      var i__ = pos__.Item1;
      var j__ = pos__.Item2;
      var t__ = pos__.Item3;
      var t0__ = pos__.Item4;
      var t1__ = pos__.Item5;


      // The four corners share the z index i__. The matching j__ corners follow below.
      var q_a = this.pg[p[p[i] + i_] + i__];
      var q_b = this.pg[p[p[j] + i_] + i__];
      var q_c = this.pg[p[p[i] + j_] + i__];
      var q_d = this.pg[p[p[j] + j_] + i__];

      var u = t * q_a.X + t_ * q_a.Y + t__ * q_a.Z;
      var v = t0 * q_b.X + t_ * q_b.Y + t__ * q_b.Z;
      var a = this.lerp(t1, u, v);

      var u_ = t * q_c.X + t0_ * q_c.Y + t__ * q_c.Z;
      var v_ = t0 * q_d.X + t0_ * q_d.Y + t__ * q_d.Z;
      var b = this.lerp(t1, u_, v_);

      var c = this.lerp(t1_, a, b);

      var q_a__ = this.pg[p[p[i] + i_] + j__];
      var q_b__ = this.pg[p[p[j] + i_] + j__];
      var q_c__ = this.pg[p[p[i] + j_] + j__];
      var q_d__ = this.pg[p[p[j] + j_] + j__];

      var u__ = t * q_a__.X + t_ * q_a__.Y + t0__ * q_a__.Z;
      var v__ = t0 * q_b__.X + t_ * q_b__.Y + t0__ * q_b__.Z;
      var a_ = this.lerp(t1, u__, v__);

      var u__2 = t * q_c__.X + t0_ * q_c__.Y + t0__ * q_c__.Z;
      var v__2 = t0 * q_d__.X + t0_ * q_d__.Y + t0__ * q_d__.Z;
      var b_ = this.lerp(t1, u__2, v__2);

      var c_ = this.lerp(t1_, a_, b_);

      return this.lerp(t1__, c, c_);
    }

    /// <summary>
    /// Octave i samples at frequency^i and is weighted by amplitude^i, so octave 0 is the plain
    /// Noise2. An octave of zero or less returns 0.
    /// </summary>
    public double PerlinNoise2(double x, double y, int octave, double amplitude, double frequency) {
      double noise = 0.0;
      foreach (int i in Enumerable.Range(0, Math.Max(octave, 0))) {
        double num = Math.Pow(frequency, i);
        double num2 = Math.Pow(amplitude, i);
        noise += Noise2(x * num, y * num) * num2;
      }
      return noise;
    }

    public double PerlinNoise3(double x, double y, double z, int octave, double amplitude, double frequency) {
      double noise = 0.0;
      foreach (int i in Enumerable.Range(0, Math.Max(octave, 0))) {
        double num = Math.Pow(frequency, i);
        double num2 = Math.Pow(amplitude, i);
        noise += Noise3(x * num, y * num, z * num) * num2;
      }
      return noise;
    }

    /// <summary>
    /// Builds B*B rows with four byte columns each. Every row index is split into x and y by 256.
    /// </summary>
    public byte[,] CreateTexture() {
      init();

      int length = B * B;

      Func<int, int, byte> textureFunc = (yx, i) => {
        var y = (yx / 256);
        var x = yx % 256;
        var p_ = p[p[x]+y];
        // Gradient components in [-1, 1] become 0 to 128 here. Column 3 repeats X.
        var vec = (pg[p_] * 64) + new Vector3d(64, 64, 64);
        switch (i) {
          case 0: return (byte)vec.X;
          case 1: return (byte)vec.Y;
          case 2: return (byte)vec.Z;
          default: return (byte)vec.X;
        }
      };
      var texture = Array2DModule.Initialize<byte>(length, 4,
        FuncConvert.ToFSharpFunc<int, FSharpFunc<int, byte>>(yx => FuncConvert.ToFSharpFunc<int, byte>(i => textureFunc(yx, i))));
      return texture;
    }

    /// <summary>
    /// Returns a 256x256 image as four equal bytes per sample, in row order of the first
    /// coordinate.
    /// </summary>
    public byte[] Test() {
      init();

      var list = new List<byte>();

      foreach (int i in Enumerable.Range(0, 256)) {
        foreach (int i2 in Enumerable.Range(0, 256)) {
          var value = Noise2(i, i2);
          var n = (byte)Math.Max(0.0, Math.Min(255.0, value * 128.0 + 128.0));

          list.AddRange(new byte[] { n, n, n, n });
        }
      }
      return list.ToArray();
    }

    /// <summary>
    /// Quintic ease 6t^5 - 15t^4 + 10t^3. It maps 0 to 0, 0.5 to 0.5 and 1 to 1.
    /// </summary>
    internal double curve(double t) {
      return t * t * t * (t * (t * 6.0 - 15.0) + 10.0);
    }

    internal double lerp(double t, double a, double b) {
      return a + t * (b - a);
    }

    /// <summary>
    /// Splits one coordinate into the two lattice indices around it (masked with BM), the
    /// fractional offset t from the left point, t - 1 as the offset from the right point, and the
    /// eased weight. For a fractional part of 0.7 this gives t = 0.7, t0 = -0.3 and a weight of
    /// curve(0.7) ≈ 0.837.
    /// </summary>
    internal Tuple<int, int, double, double, double> pos(double vec) {
      var num = vec + N + 0.5;

      var idx = (int)(Math.Floor(num)) & BM;
      var idx2 = (idx + 1) & BM;
      var t = num - (Math.Floor(num));

      var t2 = t - 1.0;
      var t3 = curve(t);

      return new Tuple<int, int, double, double, double>(idx, idx2, t, t2, t3);
    }

    /// <summary>
    /// Fills p and pg from a fixed seed, so the tables come out the same on every run. Noise1,
    /// Noise2 and Noise3 read the tables without calling this, so it has to run first. p and pg
    /// must hold at least 2*B entries, because the second half is written here and index sums in
    /// Noise3 reach 2*BM.
    /// </summary>
    internal void init() {
      var random = new Random(2);
      for (var i = 0; i <= this.BM; i++) {
        this.p[i] = i;
        this.pg[i] = new Vector3d(random.NextDouble() * 2.0 - 1.0, random.NextDouble() * 2.0 - 1.0, random.NextDouble() * 2.0 - 1.0);
        // Mirrors each gradient into the upper half so that summed indices need no second mask.
        this.pg[this.B + i] = this.pg[i];
      }
      for (var j = 0; j <= this.BM; j++) {
        var n = (random.Next() >> 5) % this.BM;
        var o = this.p[j];
        this.p[j] = this.p[n];
        this.p[n] = o;
        this.p[j + this.B] = this.p[j];
        this.p[n + this.B] = this.p[n];
      }
    }
  }
}
