/*
 * Starts a program directly, without the shell, in the given working directory and returns its
 * standard output. The test fails unless the exit code is zero, and the failure message carries
 * the output.
 */
using System.Diagnostics;
using Xunit;

namespace Tests
{
    internal static class Processes
    {
        //运行程序并返回其输出，要求退出码为0
        internal static string Run(string file, string arguments, string directory)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = directory;
            using (Process process = Process.Start(start))
            {
                // The output is read to the end before WaitForExit, so a child that fills the pipe
                // cannot block both processes. Standard error is not redirected.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + arguments + ": exit code " + process.ExitCode + "\n" + output);
                return output;
            }
        }
    }
}
