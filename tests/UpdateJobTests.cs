/*
 * Drives update mode end to end on the real file system. Files under an updates folder are moved,
 * with their relative paths, into the folder that holds the app's executable, and the updates
 * folder is left empty. The app is played by a shell script or a renamed copy of sleep, so the
 * tests can see a restart, a wait for the app to exit, or a timeout. They need sh, chmod and
 * /bin/sleep. FileUtils' relative path helper is checked directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RocketLauncher.Updater.Util;
using Xunit;
using static RocketLauncher.Updater.Tests.UpdaterRun;

namespace RocketLauncher.Updater.Tests
{
    public class UpdateJobTests
    {
        [Fact]
        public void UpdateJobMovesEveryFileToItsPlaceInTheAppFolderAndRestartsTheApp()
        {
            string root = NewFolder();
            string app = Path.Combine(root, "app");
            string upd = Path.Combine(root, "upd");
            // The script touches a file named started beside itself, which is how the test sees
            // the restart. The random suffix keeps its name unlike any other process.
            string exe = Write(app, "app" + Guid.NewGuid().ToString("N").Substring(0, 8),
                "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
            Shell("chmod +x '" + exe + "'");
            Write(app, "a.txt", "old");
            Write(upd, "a.txt", "new");
            Write(upd, "sub/c.txt", "c");
            Write(upd, "sub/deep/d.txt", "d");

            // a.txt already exists in the app folder, so this also checks that an update
            // overwrites.
            Run("-updatesfolder", upd, "-appexepath", exe);

            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(app, "sub/c.txt")));
            Assert.Equal("d", File.ReadAllText(Path.Combine(app, "sub/deep/d.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(upd));
            string marker = Path.Combine(app, "started");
            // The restart may finish after Run returns, so the marker is polled up to 50 times at
            // 100 ms, five seconds in all.
            for (int i = 0; i < 50 && !File.Exists(marker); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(marker), "the app was not restarted");

            // The updates folder given as a relative path.
            Write(upd, "sub/e.txt", "e");
            RunIn(root, "-updatesfolder", "upd", "-appexepath", exe);
            Assert.Equal("e", File.ReadAllText(Path.Combine(app, "sub/e.txt")));
        }

        // Starts a copy of the sleep program under a name no other process has, detached from
        // this process, as the app is when it starts the updater and exits.
        static string StartApp(string app, int seconds)
        {
            string exe = Path.Combine(Directory.CreateDirectory(app).FullName, "up" + Guid.NewGuid().ToString("N").Substring(0, 8));
            File.Copy("/bin/sleep", exe);
            // The trailing & lets sh exit while the copy keeps sleeping, so Shell's wait returns
            // at once.
            Shell("chmod +x '" + exe + "' && '" + exe + "' " + seconds + " >/dev/null 2>&1 &");
            // sh may return before the copy runs under its name.
            for (int i = 0; i < 50 && Process.GetProcessesByName(Path.GetFileName(exe)).Length == 0; i++)
                Thread.Sleep(100);
            return exe;
        }

        [Fact]
        public void UpdateJobWaitsForTheRunningAppToExit()
        {
            string root = NewFolder();
            string upd = Path.Combine(root, "upd");
            Write(upd, "a.txt", "new");
            string exe = StartApp(Path.Combine(root, "app"), 2);
            Stopwatch watch = Stopwatch.StartNew();

            string output = Run("-updatesfolder", upd, "-appexepath", exe);

            Assert.DoesNotContain("didn't exit", output);
            // The copy sleeps two seconds; Run returning sooner would mean it did not wait for the
            // app.
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2), "files replaced after " + watch.Elapsed);
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "app/a.txt")));
        }

        [Fact]
        public void UpdateJobGivesUpWhenTheAppOutlivesTheTimeout()
        {
            string root = NewFolder();
            string upd = Path.Combine(root, "upd");
            string file = Write(upd, "a.txt", "new");
            string exe = StartApp(Path.Combine(root, "app"), 30);
            string name = Path.GetFileName(exe);
            try
            {
                // A 30-second app outlives the 15-second wait named in the message. Run returns
                // that message as output rather than throwing, and the file stays in the updates
                // folder.
                Assert.Contains("Error. Process " + name + " didn't exit within the timeout of 15 seconds, updates could not be applied.",
                    Run("-updatesfolder", upd, "-appexepath", exe));
                Assert.True(File.Exists(file));
                Assert.False(File.Exists(Path.Combine(root, "app/a.txt")));
            }
            finally
            {
                // Kills the sleeping copy even when an assertion fails, so it doesn't outlive the
                // test.
                foreach (Process p in Process.GetProcessesByName(name))
                    p.Kill();
            }
        }

        [Fact]
        public void RelativePathRules()
        {
            // A base ending in a separator counts as a folder, and results use backslashes
            // whatever separator the input had.
            Assert.Equal("sub\\deep\\c.txt", FileUtils.getRelativePathFromFull("/r/upd\\", "/r/upd/sub/deep/c.txt", false));
            // From a file, the path is taken relative to that file's folder, so one level up gives
            // "..\\".
            Assert.Equal("..\\b.txt", FileUtils.getRelativePathFromFull("/r/upd/a.txt", "/r/b.txt", false));
            // The true flag adds a ".\\" prefix for a path inside the base.
            Assert.Equal(".\\a.txt", FileUtils.getRelativePathFromFull("/r/upd\\", "/r/upd/a.txt", true));
        }

        [Fact]
        public void UpdateJobReportsAMissingFolderOrExeAndMovesNothing()
        {
            string root = NewFolder();
            string upd = Path.Combine(root, "upd");
            string exe = Write(root, "app/myapp", "");
            string file = Write(upd, "a.txt", "new");
            string missing = Path.Combine(root, "missing");

            // Missing paths are printed after an "Error updating files" prefix rather than thrown.
            Assert.Contains("Error updating files : Folder '" + missing + "' doesn't exist",
                Run("-updatesfolder", missing, "-appexepath", exe));
            Assert.Contains("Error updating files : File '" + missing + "' doesn't exist",
                Run("-updatesfolder", upd, "-appexepath", missing));
            Assert.True(File.Exists(file));
            // Neither failed run moves a.txt: the app folder still holds only the executable.
            Assert.Equal(new[] { exe }, Directory.GetFiles(Path.Combine(root, "app")));
        }
    }
}
