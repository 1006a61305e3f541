// Stand-in for CgNet.GL, the OpenGL side of NVIDIA's Cg binding (see CgNet.cs): it answers the
// profiles and keeps the values set on parameters, without compiling or drawing.
using OpenTK;

namespace CgNet.GL
{
    public enum ProfileClass
    {
        Vertex,
        Fragment,
    }

    public static class CgGL
    {
        public static ProfileType GetLatestProfile(ProfileClass profileClass)
        {
            return profileClass == ProfileClass.Vertex ? ProfileType.Arbvp1 : ProfileType.Arbfp1;
        }

        public static void SetOptimalOptions(ProfileType profile)
        {
        }

        public static void EnableProfile(ProfileType profile)
        {
        }
    }

    public static class CgGLProgram
    {
        public static void Load(Program program)
        {
        }

        public static void Bind(Program program)
        {
        }

        public static void DisableProgramProfiles(Program program)
        {
        }
    }

    public static class CgGLParameter
    {
        public static void SetTexture(Parameter parameter, int texture)
        {
            parameter.Value = texture;
        }

        public static void EnableTexture(Parameter parameter)
        {
        }

        public static void DisableTexture(Parameter parameter)
        {
        }

        public static void Set(Parameter parameter, Vector3 value)
        {
            parameter.Value = new[] { value.X, value.Y, value.Z };
        }
    }
}
