// Plain stand-in for the OptHull2 suite, the host program that starts the updater. It starts
// OptHull2Updater.exe from its own folder as the suite does, then signals a normal exit.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class OptHull2
{
    static void Main(string[] args)
    {
        string exitEvent = @"Local\FENTATOR.OptHull2.UpdateExit." + Guid.NewGuid().ToString("N");
        using (EventWaitHandle normalExit = new EventWaitHandle(false, EventResetMode.ManualReset, exitEvent))
        using (Process self = Process.GetCurrentProcess())
        // The event name is quoted: Mono's argument parsing drops an unquoted backslash.
        using (Process updater = Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OptHull2Updater.exe"),
            self.Id + " \"" + exitEvent + "\" x64 " + (args.Length > 0 ? args[0] : "manual")))
        {
            updater.WaitForExit();
            normalExit.Set();
        }
    }
}
