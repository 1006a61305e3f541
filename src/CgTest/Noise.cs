/*
 * Generates repeatable gradient noise from a lattice of random gradient vectors. init fills a
 * shuffled index table p and a gradient table pg from a fixed seed, each with a mirrored upper
 * half. The Noise methods read those tables but never fill them, so init has to run first. pos
 * turns one coordinate into two wrapped lattice indices, the signed offsets to them and a smoothed
 * weight. Noise1/2/3 hash the indices through p, dot the gradients with the offsets and
 * interpolate; PerlinNoise2/3 sum octaves of that, and CreateTexture and Test turn the tables or
 * the noise into bytes.
 */
namespace CgTest
{
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using OpenTK;
    using System;
    using System.Collections.Generic;

    public static class Noise
    {
        /// <summary>
        /// Dot product of v3 with the vector (u, v, r); Noise3 uses it to project a corner gradient
        /// onto the offset from that corner.
        /// </summary>
        internal static double Dot(Vector3d v3, double u, double v, double r)
        {
            return ((v3.X * u) + (v3.Y * v)) + (v3.Z * r);
        }

        [Serializable()]
        public class PerlinNoise
        {
            /// <summary>
            /// Offset of the mirrored upper half of p and pg; init writes entries up to B + BM, so
            /// both arrays need at least that many entries plus one.
            /// </summary>
            internal int B;

            /// <summary>
            /// Added to every coordinate in pos before flooring; being whole, it shifts lattice
            /// cells without changing the fractional part.
            /// </summary>
            internal int N;

            /// <summary>
            /// Mask that pos uses to wrap lattice indices, and the last index that init fills and
            /// shuffles.
            /// </summary>
            internal int BM;

            /// <summary>
            /// Permutation of 0..BM in its lower half, copied at offset B; nested lookups such as
            /// p[p[bx] + by] hash a lattice corner to a gradient index.
            /// </summary>
            internal int[] p;

            /// <summary>
            /// Gradient vectors with components in [-1, 1), indexed by values from p; the upper
            /// half repeats the lower one.
            /// </summary>
            internal Vector3d[] pg;

            /// <summary>
            /// Each end of the cell contributes its gradient's X times the signed offset to that
            /// end, and the smoothed weight blends the two.
            /// </summary>
            public double Noise1(double x)
            {
                Tuple<int, int, double, double, double> cell = this.pos(x);
                int bx1 = cell.Item2;
                int bx0 = cell.Item1;
                double rx1 = cell.Item4;
                double rx0 = cell.Item3;
                return this.lerp(cell.Item5, rx0 * (this.pg[this.p[bx0]]).X, rx1 * (this.pg[this.p[bx1]]).X);
            }

            public double Noise2(double x, double y)
            {
                Tuple<int, int, double, double, double> cellX = this.pos(x);
                int bx1 = cellX.Item2;
                int bx0 = cellX.Item1;
                double rx1 = cellX.Item4;
                double rx0 = cellX.Item3;
                double sx = cellX.Item5;
                Tuple<int, int, double, double, double> cellY = this.pos(y);
                int by1 = cellY.Item2;
                int by0 = cellY.Item1;
                double ry1 = cellY.Item4;
                double ry0 = cellY.Item3;
                double sy = cellY.Item5;
                // The x index picks an entry of p, and adding the y index then hashes the corner;
                // the mirrored half of p keeps p[bx] + by in range.
                Vector3d g00 = this.pg[this.p[this.p[bx0] + by0]];
                Vector3d g10 = this.pg[this.p[this.p[bx1] + by0]];
                Vector3d g01 = this.pg[this.p[this.p[bx0] + by1]];
                Vector3d g11 = this.pg[this.p[this.p[bx1] + by1]];
                // Each corner term is the gradient dotted with the offset from that corner, e.g.
                // corner (1,0) uses (rx1, ry0).
                double u00 = (g00.X * rx0) + (g00.Y * ry0);
                double u10 = (g10.X * rx1) + (g10.Y * ry0);
                double bottom = this.lerp(sx, u00, u10);
                double u01 = (g01.X * rx0) + (g01.Y * ry1);
                double u11 = (g11.X * rx1) + (g11.Y * ry1);
                double top = this.lerp(sx, u01, u11);
                // Blends along x with sx on both y edges first, then along y with sy.
                return this.lerp(sy, bottom, top);
            }

            public double Noise3(double x, double y, double z)
            {
                Tuple<int, int, double, double, double> cellX = this.pos(x);
                int bx1 = cellX.Item2;
                int bx0 = cellX.Item1;
                double rx1 = cellX.Item4;
                double rx0 = cellX.Item3;
                double sx = cellX.Item5;
                Tuple<int, int, double, double, double> cellY = this.pos(y);
                int by1 = cellY.Item2;
                int by0 = cellY.Item1;
                double ry1 = cellY.Item4;
                double ry0 = cellY.Item3;
                double sy = cellY.Item5;
                Tuple<int, int, double, double, double> cellZ = this.pos(z);
                int bz1 = cellZ.Item2;
                int bz0 = cellZ.Item1;
                double rz1 = cellZ.Item4;
                double rz0 = cellZ.Item3;
                double sz = cellZ.Item5;
                // In 3D the z index is added to the two-level hash and used on pg directly,
                // without a third lookup in p.
                Vector3d g000 = this.pg[this.p[this.p[bx0] + by0] + bz0];
                Vector3d g100 = this.pg[this.p[this.p[bx1] + by0] + bz0];
                Vector3d g010 = this.pg[this.p[this.p[bx0] + by1] + bz0];
                Vector3d g110 = this.pg[this.p[this.p[bx1] + by1] + bz0];
                double u000 = Dot(g000, rx0, ry0, rz0);
                double u100 = Dot(g100, rx1, ry0, rz0);
                double front0 = this.lerp(sx, u000, u100);
                double u010 = Dot(g010, rx0, ry1, rz0);
                double u110 = Dot(g110, rx1, ry1, rz0);
                double front1 = this.lerp(sx, u010, u110);
                double front = this.lerp(sy, front0, front1);
                Vector3d g001 = this.pg[this.p[this.p[bx0] + by0] + bz1];
                Vector3d g101 = this.pg[this.p[this.p[bx1] + by0] + bz1];
                Vector3d g011 = this.pg[this.p[this.p[bx0] + by1] + bz1];
                Vector3d g111 = this.pg[this.p[this.p[bx1] + by1] + bz1];
                double u001 = Dot(g001, rx0, ry0, rz1);
                double u101 = Dot(g101, rx1, ry0, rz1);
                double back0 = this.lerp(sx, u001, u101);
                double u011 = Dot(g011, rx0, ry1, rz1);
                double u111 = Dot(g111, rx1, ry1, rz1);
                double back1 = this.lerp(sx, u011, u111);
                // The front face uses index bz0 and the back face bz1; blending them by sz gives
                // the trilinear result.
                return this.lerp(sz, front, this.lerp(sy, back0, back1));
            }

            /// <summary>
            /// Sums layers i = 0..octave-1, each sampled at frequency^i times the coordinates and
            /// weighted by amplitude^i. For example, octave 3, amplitude 0.5 and frequency 2 sum
            /// noise at scales 1, 2 and 4 with weights 1, 0.5 and 0.25. With octave 0 or less the
            /// range is empty and the result is 0.
            /// </summary>
            public double PerlinNoise2(double x, double y, int octave, double amplitude, double frequency)
            {
                double sum = 0.0;
                int[] octaves = SeqModule.ToArray<int>(Operators.CreateSequence<int>(Operators.OperatorIntrinsics.RangeInt32(0, 1, octave - 1)));
                foreach (int i in octaves)
                {
                    double scale = Math.Pow(frequency, ((double)(i)));
                    double weight = Math.Pow(amplitude, ((double)(i)));
                    sum = sum + (this.Noise2(x * scale, y * scale) * weight);
                }
                return sum;
            }

            /// <summary>
            /// Same octave sum as PerlinNoise2, built on Noise3.
            /// </summary>
            public double PerlinNoise3(double x, double y, double z, int octave, double amplitude, double frequency)
            {
                double sum = 0.0;
                int[] octaves = SeqModule.ToArray<int>(Operators.CreateSequence<int>(Operators.OperatorIntrinsics.RangeInt32(0, 1, octave - 1)));
                foreach (int i in octaves)
                {
                    double scale = Math.Pow(frequency, ((double)(i)));
                    double weight = Math.Pow(amplitude, ((double)(i)));
                    sum = sum + (this.Noise3(x * scale, y * scale, z * scale) * weight);
                }
                return sum;
            }

            /// <summary>
            /// Runs init, then builds a B*B by 4 array whose element [texel, channel] comes from
            /// TextureTexel, so each row holds one texel's four channel bytes.
            /// </summary>
            public byte[,] CreateTexture()
            {
                this.init();
                return Array2DModule.InitializeBased<byte>(0, 0, this.B * this.B, 4, new TextureTexel(this));
            }

            /// <summary>
            /// Runs init and samples Noise2 on a 256 by 256 grid of whole coordinates, row i then
            /// column j. The result is 262144 bytes, with all four bytes of a texel set to the same
            /// shade.
            /// </summary>
            public byte[] Test()
            {
                this.init();
                List<byte> bytes = new List<byte>();
                int[] rows = SeqModule.ToArray<int>(Operators.CreateSequence<int>(Operators.OperatorIntrinsics.RangeInt32(0, 1, 255)));
                foreach (int i in rows)
                {
                    int[] columns = SeqModule.ToArray<int>(Operators.CreateSequence<int>(Operators.OperatorIntrinsics.RangeInt32(0, 1, 255)));
                    foreach (int j in columns)
                    {
                        double value = this.Noise2(((double)(i)), ((double)(j)));
                        // Scaling by 128 and then adding 128 moves a noise value of zero to
                        // mid-gray 128.
                        byte raw = ((byte)((value * 128.0)));
                        byte shade = ((byte)(raw + 128));
                        bytes.AddRange(new byte[4] {shade, shade, shade, shade});
                    }
                }
                return bytes.ToArray();
            }

            /// <summary>
            /// Quintic fade 6t^5 - 15t^4 + 10t^3 maps 0 to 0 and 1 to 1 with zero slope and
            /// curvature at both ends, so blends stay smooth across cell borders; e.g. curve(0.5) =
            /// 0.5.
            /// </summary>
            internal double curve(double t)
            {
                return ((t * t) * t) * ((t * ((t * 6.0) - 15.0)) + 10.0);
            }

            internal double lerp(double t, double a, double b)
            {
                return a + (t * (b - a));
            }

            /// <summary>
            /// Returns the lattice index at or below the shifted coordinate and the next one, both
            /// wrapped with BM, the signed offsets to each, and the weight. With N = 0 and BM =
            /// 255, vec 3.2 shifts to 3.7, giving b0 3, b1 4, offsets 0.7 and -0.3, and weight
            /// curve(0.7) ≈ 0.837. Because b1 is masked too, index BM is followed by 0.
            /// </summary>
            internal Tuple<int, int, double, double, double> pos(double vec)
            {
                double shifted = (vec + this.N) + 0.5;
                int b0 = ((int)(Math.Floor(shifted))) & this.BM;
                int b1 = (b0 + 1) & this.BM;
                double frac = shifted - Math.Floor(shifted);
                return new Tuple<int, int, double, double, double>(b0, b1, frac, frac - 1.0, this.curve(frac));
            }

            /// <summary>
            /// Seeds Random with a constant and restarts p from the identity, so every call
            /// rebuilds the same tables rather than shuffling further.
            /// </summary>
            internal void init()
            {
                Random random = new Random(2);
                int index = 0;
                int last = this.BM;
                if (last >= index)
                {
                    do
                    {
                        this.p[index] = index;
                        this.pg[index] = new Vector3d((random.NextDouble() * 2.0) - 1.0, (random.NextDouble() * 2.0) - 1.0, (random.NextDouble() * 2.0) - 1.0);
                        // Mirrors each gradient at offset B so that index sums past BM find a
                        // copy.
                        this.pg[this.B + index] = this.pg[index];
                        index++;
                    }
                    while (index != last + 1);
                }
                index = 0;
                last = this.BM;
                if (last >= index)
                {
                    do
                    {
                        // The swap partner lies in 0..BM-1 because the modulus is BM, and swapping
                        // keeps p a permutation of 0..BM.
                        int other = ((random.Next() >> 5) % this.BM);
                        int swap = this.p[index];
                        this.p[index] = this.p[other];
                        this.p[other] = swap;
                        // Both swapped entries are copied after the swap, so the upper half keeps
                        // mirroring the shuffled lower half.
                        this.p[index + this.B] = this.p[index];
                        this.p[other + this.B] = this.p[other];
                        index++;
                    }
                    while (index != last + 1);
                }
            }
        }

        /// <summary>
        /// Element initializer for CreateTexture: Invoke(texel, channel) returns one channel of
        /// that texel's gradient as a color byte.
        /// </summary>
        [Serializable()]
        internal class TextureTexel : OptimizedClosures.FSharpFunc<int, int, byte>
        {
            public PerlinNoise noise;

            public TextureTexel(PerlinNoise noise)
            {
                this.noise = noise;
            }

            public override byte Invoke(int texel, int channel)
            {
                // Splits the texel number into row and column with a fixed width of 256, then
                // hashes the pair through p the same way Noise2 hashes a corner.
                int row = texel / 256;
                int column = texel % 256;
                int index = this.noise.p[this.noise.p[column] + row];
                // Components in [-1, 1) scale to [0, 128), so each channel byte is at most 127.
                Vector3d color = (this.noise.pg[index] * 64.0) + new Vector3d(64.0, 64.0, 64.0);
                if (channel == 0)
                {
                    return ((byte)(color.X));
                }
                if (channel == 1)
                {
                    return ((byte)(color.Y));
                }
                if (channel == 2)
                {
                    return ((byte)(color.Z));
                }
                // Channel 3 and any other channel repeat the X value.
                return ((byte)(color.X));
            }
        }
    }
}
