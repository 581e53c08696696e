/*
 * Builds a plain-text report on the window process: OS and runtime, then uptime, memory and
 * threads, which collapse into one line naming the exception type if reading the process fails.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Reclaim.App;

/// <summary>The window's account of its own process, for a support request.</summary>
public static class Diagnostics
{
    public static string Snapshot()
    {
        var b = new StringBuilder("=== window process ===\n");
        b.Append("os:         ").Append(RuntimeInformation.OSDescription).Append('\n');
        b.Append("runtime:    ").Append(RuntimeInformation.FrameworkDescription).Append(' ')
         .Append(RuntimeInformation.ProcessArchitecture).Append('\n');
        try
        {
            using var self = Process.GetCurrentProcess();
            // Uptime as d.hh:mm:ss, e.g. 1.02:03:04; the backslashes escape the literal
            // separators.
            b.Append("running:    ").Append((DateTime.Now - self.StartTime).ToString(@"d\.hh\:mm\:ss")).Append('\n');
            // GC.GetTotalMemory(false) reads the managed heap without forcing a collection first.
            b.Append("memory:     ").Append(Format.Bytes(self.WorkingSet64)).Append(" working set  ·  ")
             .Append(Format.Bytes(GC.GetTotalMemory(false))).Append(" managed  ·  ")
             .Append(self.Threads.Count).Append(" threads\n");
        }
        catch (Exception e) { b.Append("process:    (").Append(e.GetType().Name).Append(")\n"); }
        return b.ToString();
    }
}
