/*
 * Test helpers that run the updater in process through its assembly's entry point and capture what
 * it prints. They also build throwaway folders and files and run shell commands for the tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using RocketLauncher.Updater.Util;
using Xunit;

// The tests swap Console.Out, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RocketLauncher.Updater.Tests
{
    static class UpdaterRun
    {
        // Runs the program's entry point with the switches and returns what it printed.
        public static string Run(params string[] args)
        {
            // The old writer is put back in finally, so a run that throws doesn't leave later
            // tests writing to this buffer.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(IndexGenerator).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the program's own exception with its type and stack trace, so tests can
                // assert on it directly; what it printed is then lost.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Runs the program as Run does, from the folder given as the current one.
        public static string RunIn(string folder, params string[] args)
        {
            string current = Directory.GetCurrentDirectory();
            // The current directory is process-wide, so relative switches resolve against folder
            // until it is restored.
            Directory.SetCurrentDirectory(folder);
            try
            {
                return Run(args);
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        public static string NewFolder()
        {
            // A GUID name gives each test its own folder under the temp path.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public static string Write(string folder, string relativePath, string content)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public static void Shell(string command)
        {
            // The command is wrapped in double quotes for sh -c, so callers quote paths with
            // single quotes.
            ProcessStartInfo info = new ProcessStartInfo("sh", "-c \"" + command + "\"");
            info.UseShellExecute = false;
            Process.Start(info).WaitForExit();
        }
    }
}
