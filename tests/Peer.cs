using System;

namespace Tests
{
    /// <summary>
    /// The test assembly as a program, so that a second game can run beside a test's own:
    /// `dotnet Tests.dll systemlink` (or `systemlink-full`) runs the game (GameHarness) with the
    /// System Link script, driven by a virtual pad of its own; `systemlink` leaves the race at
    /// the first line (or the end) of its input. Exit code 0 when the script ran.
    /// </summary>
    public static class Peer
    {
        public static int Main(string[] Args)
        {
            try
            {
                System.Threading.Tasks.Task<string> Word = System.Threading.Tasks.Task.Run(() => Console.ReadLine());
                GameHarness.Run(H => SystemLinkTests.SystemLinkGame(H, Args[0] == "systemlink-full", null, () => Word.IsCompleted));
                return 0;
            }
            catch (Exception E)
            {
                Console.WriteLine("PEER FAILED " + E);
                return 1;
            }
        }
    }
}
