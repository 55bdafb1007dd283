using System;

namespace Intel.PerfTune.ServerConsole
{
    /// <summary>The console program: runs the XTU server until Enter is pressed or standard input ends.</summary>
    public static class Program
    {
        public static void Main(String[] args)
        {
            PerfTuneServerConsole.Main(args);
            PerfTuneServerConsole.WriteLine("Press Enter to stop the XTU server.");
            // ReadLine returns null when input ends, so a closed or redirected input stops the
            // server at once.
            Console.ReadLine();
            PerfTuneServerConsole.ServerConsoleStop();
        }
    }
}
