// Stand-in for Windows' cmd.exe, only "cmd.exe /c <command line>" as DataLinkAdapter runs it: runs the .NET program the command line
// names (found on PATH as named, else with ".exe" as cmd finds "netsh" as netsh.exe) inside its own process, with the rest
// of the line as its arguments, so the program writes to cmd's own output and its exit code is cmd's (no child process
// to wait for).
namespace Cmd
{
    using System;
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
            // Unlike cmd, this stub does not search the current folder, or PATHEXT extensions
            // other than .exe.
            if (args.Length < 2 || !args[0].Equals("/c", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Usage: cmd.exe /c <command line>");
                return 1;
            }

            string[] folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator);
            string program = folders.Select(folder => Path.Combine(folder, args[1])).Concat(folders.Select(folder => Path.Combine(folder, args[1] + ".exe")))
                .FirstOrDefault(File.Exists);
            if (program == null)
            {
                Console.Error.WriteLine($"'{args[1]}' is not recognized as an internal or external command, operable program or batch file.");
                return 1;
            }

            return AppDomain.CurrentDomain.ExecuteAssembly(program, args.Skip(2).ToArray());
        }
    }
}
