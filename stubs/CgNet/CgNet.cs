// Stand-in for NVIDIA's Cg runtime and its .NET binding CgNet, which no package registry serves
// here (and Cg has no Arm build). Only the members the program calls exist. Nothing is compiled
// and nothing is drawn: a program keeps its source text, a parameter exists when its name occurs
// in that source, and a parameter keeps the last value set on it so that tests can read what the
// program handed over.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace CgNet
{
    public enum ProfileType
    {
        Unknown,
        Arbvp1,
        Arbfp1,
    }

    public enum ProgramType
    {
        Source,
    }

    public class WrapperObject : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class Context : WrapperObject
    {
        public string LastListing { get; private set; } = "";

        public static Context Create()
        {
            return new Context();
        }

        /// <summary>
        /// Reads the source file; a missing file throws here.
        /// </summary>
        public Program CreateProgramFromFile(ProgramType type, string file, ProfileType profile, string entry, string[] args)
        {
            return new Program(File.ReadAllText(file));
        }
    }

    public class Program : WrapperObject
    {
        readonly string source;

        internal Program(string source)
        {
            this.source = source;
        }

        /// <summary>
        /// Answers null for a name that the program's source does not hold, as Cg does.
        /// </summary>
        public Parameter GetNamedParameter(string name)
        {
            return Regex.IsMatch(source, @"\b" + Regex.Escape(name) + @"\b") ? new Parameter() : null;
        }

        public void UpdateParameters()
        {
        }
    }

    public class Parameter
    {
        /// <summary>The last value set: a float, double, int (a texture), float[] or int[].</summary>
        public object Value { get; internal set; }

        public void Set(float value) { Value = value; }
        public void Set(double value) { Value = value; }
        public void Set(float[] values) { Value = values; }
        public void Set(int[] values) { Value = values; }
        public void Set(float x, float y, float z) { Value = new[] { x, y, z }; }
        public void Set(int x, int y, int z) { Value = new[] { x, y, z }; }
        public void SetMatrix(float[] matrix) { Value = matrix; }
    }
}
