/// <summary>
/// Entry point; opens the noise viewer, or with "md2 FILE.md2 [SKIN]", "md5 FILE.md5mesh
/// FILE.md5anim" or "obj FILE.obj" that model's viewer, and blocks until its window closes.
/// </summary>
public static class prog
{
    public static class main
    {
        public static NoiseForm.NoiseWindow window { get; private set; }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                window = new NoiseForm.NoiseWindow();
                window.Run();
            }
            else if (args[0] == "md2") new Md2ReadForm.Md2ReadWindow(args[1], args.Length > 2 ? args[2] : null).Run();
            else if (args[0] == "md5") new Md5ReadForm.Md5ReadWindow(args[1], args[2]).Run();
            else if (args[0] == "obj") new ObjReadForm.ObjViewerWindow(args[1]).Run();
        }
    }
}
