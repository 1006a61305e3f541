/*
 * Generates Perlin-style gradient noise in one, two and three dimensions from two lookup tables.
 * The tables are a shuffled index table p and a table pg of random 3D gradients, and init rebuilds
 * both from a fixed seed. Each noise call passes every coordinate through pos, which gives the two
 * neighbouring lattice indices, the signed offsets to them and a faded weight. Corner gradients
 * are found by chaining lookups through p, dotted with those offsets and blended with lerp one
 * axis at a time. PerlinNoise2 and PerlinNoise3 sum octaves of these calls, while CreateTexture
 * and Test turn the tables or Noise2 into byte buffers.
 */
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
    /// <summary>
    /// After init, entries 0..BM hold a permutation of 0..BM and entries B..B+BM copy them, so
    /// chained lookups like p[p[x] + y] stay inside the array.
    /// </summary>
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

    /// <summary>
    /// Uses only the X component of each gradient. For x = 0.5, pos gives rx0 = 0 and sx = 0, so
    /// the result is u = 0.
    /// </summary>
    public double Noise1(double x) {
      var posX = this.pos(x);
      var bx0 = posX.Item1;
      var bx1 = posX.Item2;
      var rx0 = posX.Item3;
      var rx1 = posX.Item4;
      var sx = posX.Item5;

      var u = rx0 * this.pg[this.p[bx0]].X;
      var v = rx1 * this.pg[this.p[bx1]].X;

      return this.lerp(sx, u, v);
    }

    /// <summary>
    /// Dots each of the four corner gradients (X and Y only) with the offset to that corner, blends
    /// the lower and upper rows along x, then blends those along y.
    /// </summary>
    public double Noise2(double x, double y) {
      var posX = this.pos(x);
      var bx0 = posX.Item1;
      var bx1 = posX.Item2;
      var rx0 = posX.Item3;
      var rx1 = posX.Item4;
      var sx = posX.Item5;

      var posY = this.pos(y);
      var by0 = posY.Item1;
      var by1 = posY.Item2;
      var ry0 = posY.Item3;
      var ry1 = posY.Item4;
      var sy = posY.Item5;

      // p[bx0] + by0 can be as large as 2*BM, which is why p and pg are sized past B.
      var g00 = this.pg[p[p[bx0] + by0]];
      var u00 = rx0 * g00.X + ry0 * g00.Y;

      var g10 = this.pg[p[p[bx1] + by0]];
      var u10 = rx1 * g10.X + ry0 * g10.Y;

      var bottom = this.lerp(sx, u00, u10);

      var g01 = this.pg[p[p[bx0] + by1]];
      var u01 = rx0 * g01.X + ry1 * g01.Y;

      var g11 = this.pg[p[p[bx1] + by1]];
      var u11 = rx1 * g11.X + ry1 * g11.Y;

      var top = this.lerp(sx, u01, u11);

      return this.lerp(sy, bottom, top);
    }

    /// <summary>
    /// After the two p lookups, the pg index adds bz0 or bz1, reaching at most 255 + 255 = 510. The
    /// front and back planes are each reduced by x and then y before the final blend by sz.
    /// </summary>
    public double Noise3(double x, double y, double z) {
      var posX = this.pos(x);
      var bx0 = posX.Item1;
      var bx1 = posX.Item2;
      var rx0 = posX.Item3;
      var rx1 = posX.Item4;
      var sx = posX.Item5;

      var posY = this.pos(y);
      var by0 = posY.Item1;
      var by1 = posY.Item2;
      var ry0 = posY.Item3;
      var ry1 = posY.Item4;
      var sy = posY.Item5;

      var posZ = this.pos(z);
      var bz0 = posZ.Item1;
      var bz1 = posZ.Item2;
      var rz0 = posZ.Item3;
      var rz1 = posZ.Item4;
      var sz = posZ.Item5;


      // The four corners share the z index bz0. The matching bz1 corners follow below.
      var g000 = this.pg[p[p[bx0] + by0] + bz0];
      var g100 = this.pg[p[p[bx1] + by0] + bz0];
      var g010 = this.pg[p[p[bx0] + by1] + bz0];
      var g110 = this.pg[p[p[bx1] + by1] + bz0];

      var u000 = rx0 * g000.X + ry0 * g000.Y + rz0 * g000.Z;
      var u100 = rx1 * g100.X + ry0 * g100.Y + rz0 * g100.Z;
      var front0 = this.lerp(sx, u000, u100);

      var u010 = rx0 * g010.X + ry1 * g010.Y + rz0 * g010.Z;
      var u110 = rx1 * g110.X + ry1 * g110.Y + rz0 * g110.Z;
      var front1 = this.lerp(sx, u010, u110);

      var front = this.lerp(sy, front0, front1);

      var g001 = this.pg[p[p[bx0] + by0] + bz1];
      var g101 = this.pg[p[p[bx1] + by0] + bz1];
      var g011 = this.pg[p[p[bx0] + by1] + bz1];
      var g111 = this.pg[p[p[bx1] + by1] + bz1];

      var u001 = rx0 * g001.X + ry0 * g001.Y + rz1 * g001.Z;
      var u101 = rx1 * g101.X + ry0 * g101.Y + rz1 * g101.Z;
      var back0 = this.lerp(sx, u001, u101);

      var u011 = rx0 * g011.X + ry1 * g011.Y + rz1 * g011.Z;
      var u111 = rx1 * g111.X + ry1 * g111.Y + rz1 * g111.Z;
      var back1 = this.lerp(sx, u011, u111);

      var back = this.lerp(sy, back0, back1);

      return this.lerp(sz, front, back);
    }

    /// <summary>
    /// Call i scales the input by frequency^i and the output by amplitude^i. Octave 3 with
    /// amplitude 0.5 and frequency 2 gives input scales 1, 2, 4 and weights 1, 0.5, 0.25; zero or
    /// negative octave returns 0.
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
    /// Builds B*B = 65536 rows of 4 bytes straight from the gradient tables, not from the noise
    /// functions. Calling init again refills identical tables because the seed is fixed.
    /// </summary>
    public byte[,] CreateTexture() {
      init();

      int length = B * B;

      // Gradient components in [-1, 1) become 64 * c + 64, which lies in [0, 128) before the byte
      // cast. Column 3 repeats X.
      Func<int, int, byte> textureFunc = (yx, i) => {
        var y = (yx / 256);
        var x = yx % 256;
        var p_ = p[p[x]+y];
        var vec = (pg[p_] * 64) + new Vector3d(64, 64, 64);
        switch (i) {
          case 0: return (byte)vec.X;
          case 1: return (byte)vec.Y;
          case 2: return (byte)vec.Z;
          default: return (byte)vec.X;
        }
      };
      // Array2DModule.Initialize expects a curried F# function, so the two-argument lambda is
      // wrapped as a function returning a function.
      var texture = Array2DModule.Initialize<byte>(length, 4,
        FuncConvert.ToFSharpFunc<int, FSharpFunc<int, byte>>(yx => FuncConvert.ToFSharpFunc<int, byte>(i => textureFunc(yx, i))));
      return texture;
    }

    /// <summary>
    /// The outer loop runs over the first argument, giving 65536 samples of 4 bytes each. Because
    /// of the 0.5 in pos, integer inputs fall mid-cell with t = 0.5.
    /// </summary>
    public byte[] Test() {
      init();

      var list = new List<byte>();

      foreach (int i in Enumerable.Range(0, 256)) {
        foreach (int i2 in Enumerable.Range(0, 256)) {
          var value = Noise2(i, i2);
          // A value of 0.25 gives 160, and results beyond the 0..255 range are clamped.
          var n = (byte)Math.Max(0.0, Math.Min(255.0, value * 128.0 + 128.0));

          list.AddRange(new byte[] { n, n, n, n });
        }
      }
      return list.ToArray();
    }

    /// <summary>
    /// Quintic fade 6t^5 - 15t^4 + 10t^3, with curve(0) = 0, curve(0.5) = 0.5 and curve(1) = 1.
    /// </summary>
    internal double curve(double t) {
      return t * t * t * (t * (t * 6.0 - 15.0) + 10.0);
    }

    internal double lerp(double t, double a, double b) {
      return a + t * (b - a);
    }

    /// <summary>
    /// vec = 0.3 gives num = 4096.8, idx = 4096 &amp; 255 = 0, idx2 = 1, t ≈ 0.8 and t2 ≈ -0.2.
    /// Index 255 wraps to idx2 = 0, and adding N keeps num positive for vec above -4096.5.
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
    /// Gradient components are each drawn from [-1, 1) and are not normalized, so their lengths
    /// vary.
    /// </summary>
    internal void init() {
      var random = new Random(2);
      for (var i = 0; i <= this.BM; i++) {
        this.p[i] = i;
        this.pg[i] = new Vector3d(random.NextDouble() * 2.0 - 1.0, random.NextDouble() * 2.0 - 1.0, random.NextDouble() * 2.0 - 1.0);
        this.pg[this.B + i] = this.pg[i];
      }
      for (var j = 0; j <= this.BM; j++) {
        // The modulo by BM puts n in 0..BM-1. Both swapped entries are copied into the upper half,
        // which keeps the mirror in step.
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
