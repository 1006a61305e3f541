/*
 * Exposes the program's NoiseWindow as a module value, read through a static property each time it
 * is accessed.
 */
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;
[CompilationMapping(SourceConstructFlags.Module)]
public static class prog
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class main
    {
        [CompilationMapping(SourceConstructFlags.Value)]
        public static NoiseForm.NoiseWindow window
        {
            get
            {
                return c.h.ct;
            }
        }
    }
}
