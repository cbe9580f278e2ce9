/*
 * Runs a command under util-linux script, which gives it a 120 by 30 pseudo-terminal, writes its
 * typescript to /dev/null and returns the command's exit code. A background task appends
 * everything the terminal prints to a shared buffer, WaitFor polls that buffer, Send types keys
 * into the terminal, and Dispose kills whatever is still running.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace AzureGrok.Tests
{
    // A command run under a pseudo-terminal, as a user runs it.
    public sealed class Running : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new();

        public Running(string command, string directory)
        {
            process = Process.Start(new ProcessStartInfo("script", ["-qfec", $"stty cols 120 rows 30; {command}", "/dev/null"])
            {
                WorkingDirectory = directory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            _ = Task.Run(async () =>
            {
                var buffer = new char[4096];
                int read;
                while ((read = await process.StandardOutput.ReadAsync(buffer)) > 0)
                {
                    lock (output) output.Append(buffer, 0, read);
                }
            });
        }

        // The first group of the pattern, once the output shows it.
        public string WaitFor(string pattern)
        {
            // 300 tries of 100 ms wait about 30 seconds, and each try matches all output so far,
            // so text already seen matches again.
            for (var i = 0; i < 300; i++)
            {
                lock (output)
                {
                    var match = Regex.Match(output.ToString(), pattern);
                    if (match.Success) return match.Groups[1].Value;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException($"{pattern} not seen in: {output}");
        }

        public void Send(string keys)
        {
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
        }

        public int Exit()
        {
            Assert.True(process.WaitForExit(30000));
            return process.ExitCode;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole tree, including the command that script started.
            if (!process.HasExited) process.Kill(true);
        }
    }
}
