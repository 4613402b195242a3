// Stand-in for Windows' cmd.exe, only "cmd.exe /c <command line>" as 009 runs it: runs the program the command line
// names (found on PATH as named, else with ".exe" as cmd finds "netsh" as netsh.exe) with the rest of the line as its
// arguments, passes its output through and exits with its exit code.
namespace Cmd
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The cmd stand-in.
    /// </summary>
    public static class Program
    {
        /// <summary>Runs "/c program arguments...".</summary>
        /// <param name="args">The command line words.</param>
        /// <returns>The program's exit code; 1 when the line is not "/c program ...".</returns>
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !args[0].Equals("/c", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Usage: cmd.exe /c <command line>");
                return 1;
            }

            string program = args[1];
            bool onPath = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator)
                .Any(folder => File.Exists(Path.Combine(folder, program)));
            var start = new ProcessStartInfo(onPath || Path.HasExtension(program) ? program : program + ".exe", string.Join(" ", args.Skip(2)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                Console.Write(process.StandardOutput.ReadToEnd());
                Console.Error.Write(error.Result);
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
