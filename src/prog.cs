/// <summary>
/// Entry point; opens the noise viewer and blocks until its window closes.
/// </summary>
public static class prog
{
    public static class main
    {
        public static NoiseForm.NoiseWindow t { get; private set; }

        public static void Main()
        {
            t = new NoiseForm.NoiseWindow();
            t.Run();
        }
    }
}
