/*
 * Starts external programs and logs each launch through App.Write, with the arguments shown quoted
 * and joined by spaces. RunProgramAndReadOutput captures standard output and standard error and
 * returns them with CRLF line endings changed to LF. ExecuteProgram launches a program and, if
 * asked, blocks until it exits.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace evlalin.uiInstaller
{
    public static class ProcessTools
    {
        public static async Task<(string, string)> RunProgramAndReadOutput(string program, params string[] arguments)
        {
            // This quoted string is only for the log; the real arguments go through ArgumentList,
            // which quotes each one itself.
            string argumentString = string.Join(" ", arguments.Select(arg => "\"" + arg + "\""));
            App.Write("Executing program at `{0}' with arguments `{1}' ... ", program, argumentString);

            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(program);
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError  = true;
            foreach (string arg in arguments) { startInfo.ArgumentList.Add(arg); }

            var process = System.Diagnostics.Process.Start(startInfo);
            // Both streams are read at the same time before waiting for exit, so a child that
            // fills one pipe cannot stall while the other is unread.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            string stdout = await stdoutTask;
            string stderr = await stderrTask;
            // The exit code is not examined; only the two texts are returned, as (stdout, stderr).
            process.WaitForExit();

            App.WriteLine("Done");
            return (
                stdout.Replace("\r\n", "\n"),
                stderr.Replace("\r\n", "\n")
            );
        }

        public static void ExecuteProgram(string program, string arguments, bool waitForExit)
        {
            App.Write("Executing program at `{0}' with arguments `{1}' ... ", program, arguments);

            // Here arguments is one raw command-line string passed on unchanged, unlike the list
            // overload below.
            System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo(program, arguments);
            System.Diagnostics.Process process = System.Diagnostics.Process.Start(processStartInfo);
            if (waitForExit)
                process.WaitForExit();

            App.WriteLine("Done");
        }

        public static void ExecuteProgram(string program, System.Collections.Generic.IEnumerable<string> arguments, bool waitForExit)
        {
            string argumentString = string.Join(" ", arguments.Select(arg => "\"" + arg + "\""));
            App.Write("Executing program at `{0}' with arguments `{1}' ... ", program, argumentString);

            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(program);
            foreach (string arg in arguments) { startInfo.ArgumentList.Add(arg); }

            var process = System.Diagnostics.Process.Start(startInfo);
            if (waitForExit)
                process.WaitForExit();

            App.WriteLine("Done");
        }
    }
}
