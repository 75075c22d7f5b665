/*
 * Runs the updater's index mode on a temp folder and reads repo.index back line by line through
 * SimpleAES, checking which files get a line. It then checks how bad or clashing switches are
 * reported: the no-switch case as printed text, the rest as thrown exceptions.
 */
using System;
using System.IO;
using System.Linq;
using RocketLauncher.Updater.Util;
using Xunit;
using static RocketLauncher.Updater.Tests.UpdaterRun;

namespace RocketLauncher.Updater.Tests
{
    public class IndexJobTests
    {
        [Fact]
        public void IndexJobWritesAnEncryptedLineForEveryFileBetweenTagHeaderAndEofMark()
        {
            string dir = NewFolder();
            // Thumbs.db, the daemon icon, the .git folder and an existing repo.index are written
            // too, so the assertion shows none of them gets a line of its own.
            Write(dir, "top.txt", "top");
            Write(dir, "sub/inner.bin", "inner content");
            Write(dir, "Thumbs.db", "thumbs");
            Write(dir, "Daemon/RocketLauncherDaemon.ico", "icon");
            Write(dir, ".git/config", "git");
            Write(dir, "repo.index", "old index");

            Run("-index", dir, "-tags", "a,b");

            SimpleAES aes = new SimpleAES();
            string[] lines = File.ReadAllLines(Path.Combine(dir, "repo.index")).Select(aes.Decrypt).ToArray();
            // The tag header comes first and the EOF mark last. Each file line holds the
            // backslash-separated relative path, a hex field and the content length: 13 for "inner
            // content" and 3 for "top".
            Assert.Equal(new[] {
                "ValidTags=a,b",
                "sub\\inner.bin|f47d57733fe93031fb9af48a0a25d386|13",
                "top.txt|b28354b543375bfa94dabaeda722927f|3",
                "|@EOF@3|" }, lines);

            // The same folder given as a relative path.
            File.Delete(Path.Combine(dir, "repo.index"));
            // From the parent folder, "./" plus the folder name must give the same decrypted lines
            // as the full path.
            RunIn(Path.GetDirectoryName(dir), "-index", "./" + Path.GetFileName(dir), "-tags", "a,b");
            Assert.Equal(lines, File.ReadAllLines(Path.Combine(dir, "repo.index")).Select(aes.Decrypt));
        }

        [Fact]
        public void CommandLineSwitchesAreChecked()
        {
            string dir = NewFolder();
            string missing = Path.Combine(dir, "missing");

            Assert.Equal("Nothing to do", Run().Trim());
            // Assert.Throws<Exception> passes only for that exact type, which Run keeps by
            // unwrapping the reflection wrapper.
            Assert.Equal("Invalid Command Line Switch : -bogus",
                Assert.Throws<Exception>(() => Run("-bogus", dir)).Message);
            Assert.Equal("Specified Folder '" + missing + "' doesn't exist",
                Assert.Throws<Exception>(() => Run("-index", missing)).Message);
            Assert.Equal("You must either run the indexing or the updating service, not both",
                Assert.Throws<Exception>(() => Run("-index", dir, "-updatesfolder", dir)).Message);
            Assert.Equal("To run the indexing service you must set both the updates and application executable paths",
                Assert.Throws<Exception>(() => Run("-updatesfolder", dir)).Message);
        }
    }
}
