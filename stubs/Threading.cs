// Stand-in for the Xbox 360 only member Thread.SetProcessorAffinity (XNA on the console pinned a
// thread to one hardware thread). On this platform the scheduler places threads, so it does nothing.
namespace System.Threading
{
    public static class ThreadProcessorAffinity
    {
        public static void SetProcessorAffinity(this Thread thread, params int[] hardwareThreads)
        {
        }
    }
}
