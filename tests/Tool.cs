using System;
using System.Diagnostics;

static class Tool
{
    /// <summary>
    /// Runs a program to its end; gives its exit code and standard output.
    /// </summary>
    public static (int code, string output) Run(string file, string arguments, Action<ProcessStartInfo> setup = null)
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        setup?.Invoke(start);
        using (var process = Process.Start(start))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
}
