/*
 * Applies a staged update: every file under the updates folder is moved into the executable's
 * folder at the same relative path, replacing any file already there, and the updates folder is
 * then emptied. updateFiles first checks that both paths exist. It then waits through
 * waitForProcessToExit for a running copy of the application to stop, lists the staged files with
 * the recursive listFiles, and maps each one to its target with FileUtils.getRelativePathFromFull.
 * updateOk is the only result reported to the caller, and it becomes true only after every move
 * and the cleanup have succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace RocketLauncher.Updater.Util
{
    public class FileUpdater
    {
        private string updatesFolder;
        private string appExePath;

        public bool updateOk { get; private set; }

        public FileUpdater(string updatesFolder, string appExePath)
        {
            this.updatesFolder = updatesFolder;
            this.appExePath = appExePath;
        }

        public void updateFiles()
        {
            // Reset first, so an exception or a timeout below leaves it false.
            updateOk = false;

            if (Directory.Exists(updatesFolder))
            {
                FileInfo exeFi = new FileInfo(appExePath);
                string exeDir = exeFi.DirectoryName;
                string exeFileName = exeFi.Name;

                string updatesDir = new DirectoryInfo(updatesFolder).FullName;

                if (File.Exists(appExePath))
                {
                    Console.Out.WriteLine("Waiting for process " + exeFileName + " to exit...");
                    // If the wait times out, no file is touched and the method returns with
                    // updateOk still false.
                    bool processExited = waitForProcessToExit(15000);

                    if (processExited)
                    {
                        Console.Out.WriteLine("Replacing files...");
                        List<string> fileList = listFiles(new DirectoryInfo(updatesFolder));

                        string basePath = updatesDir;
                        if (!basePath.EndsWith("\\"))
                            basePath += "\\";

                        foreach (string s in fileList)
                        {
                            string relativePath = FileUtils.getRelativePathFromFull(basePath, s, false);
                            string absolutePathNew = exeDir + "\\" + relativePath;

                            FileInfo fiNew = new FileInfo(absolutePathNew);

                            // File.Move does not overwrite, so an existing target is deleted
                            // first, and missing subfolders are created for new paths.
                            if (File.Exists(absolutePathNew))
                            {
                                File.Delete(absolutePathNew);
                            }

                            if (!Directory.Exists(fiNew.DirectoryName))
                            {
                                Directory.CreateDirectory(fiNew.DirectoryName);
                            }

                            // Moving rather than copying empties the staging tree as it goes. If
                            // any move throws, files already moved stay in place, the rest stay
                            // staged, and updateOk stays false.
                            File.Move(s, absolutePathNew);
                        }

                        // Removes whatever is left, such as empty subfolders, but keeps the
                        // updates folder itself.
                        FileUtils.clearFolder(updatesDir, true);
                        updateOk = true;

                        Console.Out.WriteLine("File update finished");
                    }
                    else
                    {
                        Console.Out.WriteLine("Error. Process " + exeFileName +
                            " didn't exit within the timeout of 15 seconds, updates could not be applied.");
                    }
                }
                else
                {
                    throw new Exception("File '" + appExePath + "' doesn't exist");
                }
            }
            else
            {
                throw new Exception("Folder '" + updatesFolder + "' doesn't exist");
            }
            
        }

        /// <summary>
        /// Takes the first running process whose name is the executable's file name without
        /// extension and polls it every 100 ms until it exits or timeoutMs passes. Finding no such
        /// process counts as exited. In both cases a further 1 s pause comes before returning true.
        /// </summary>
        private bool waitForProcessToExit(int timeoutMs)
        {
            Process p = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appExePath)).FirstOrDefault();
            if (p != null)
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (!p.HasExited && watch.ElapsedMilliseconds < timeoutMs)
                    Thread.Sleep(100);
                if (!p.HasExited)
                    return false;
            }

            Thread.Sleep(1000);
            return true;
        }

        /// <summary>
        /// Returns the full paths of all files under root, with each folder's files listed before
        /// those of its subfolders. A folder that has vanished is printed and adds nothing, while
        /// an access error is rethrown to the caller of updateFiles.
        /// </summary>
        private List<string> listFiles(DirectoryInfo root)
        {
            List<string> list = new List<string>();

            FileInfo[] files = null;
            DirectoryInfo[] subDirs = null;

            // First, process all the files directly under this folder
            try
            {
                files = root.GetFiles("*.*");
            }
            // This is thrown if even one of the files requires permissions greater
            // than the application provides.
            catch (UnauthorizedAccessException e)
            {
                throw e;
            }

            catch (DirectoryNotFoundException e)
            {
                Console.WriteLine(e.Message);
            }

            if (files != null)
            {
                foreach (FileInfo fi in files)
                {
                    list.Add(fi.FullName);
                }

                // Now find all the subdirectories under this directory.
                subDirs = root.GetDirectories();

                foreach (DirectoryInfo dirInfo in subDirs)
                {
                    // Resursive call for each subdirectory.
                    list.AddRange(listFiles(dirInfo));
                }
            }

            return list;
        }

    }
}
