/*
 * Entry point of a console tool that runs in one of two modes chosen by command-line switches.
 * Indexing has IndexGenerator write an encrypted index of a folder. Updating has FileUpdater move
 * staged files over an application and then start that application again. Main reads the arguments
 * as switch/value pairs, checks the combination and builds one Updater that only stores the four
 * settings, and then exactly one of generateIndex or updateApp is called. Both of those catch and
 * print their own errors, while the validation errors raised in Main are thrown out of the
 * program.
 */
using System;
using System.Collections.Generic;
using RocketLauncher.Updater.Util;
using System.Diagnostics;
using System.IO;

namespace RocketLauncher.Updater
{
    class Updater
    {
        private string indexingFolder;
        private string tags;
        private string updatesFolder;
        private string appExePath;

        protected Updater(string indexingFolder, string tags, string updatesFolder, string appExePath)
        {
            this.indexingFolder = indexingFolder;
            this.tags = tags;
            this.updatesFolder = updatesFolder;
            this.appExePath = appExePath;
        }

        /// <summary>
        /// Any failure while building or writing the index is printed, not rethrown, so the process
        /// still ends normally.
        /// </summary>
        private void generateIndex()
        {
            try
            {
                IndexGenerator gen = new IndexGenerator(indexingFolder, tags);
                gen.generateIndex();
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Error generating index : " + e.Message);
            }
        }

        /// <summary>
        /// The application is restarted only when FileUpdater reports success. A process that did
        /// not exit in time leaves updateOk false, so nothing is started and no error is thrown.
        /// The restarted program gets its own folder as working directory.
        /// </summary>
        private void updateApp()
        {
            try
            {
                FileUpdater updater = new FileUpdater(updatesFolder, appExePath);
                updater.updateFiles();
                
                if (updater.updateOk)
                {
                    Console.Out.WriteLine("Restarting application...");
                    FileInfo fi = new FileInfo(appExePath);
                    string dir = fi.DirectoryName;

                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = appExePath;
                    info.WorkingDirectory = dir;
                    Process.Start(info);
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Error updating files : " + e.Message);
            }
        }

        static void Main(string[] args)
        {
            // Process the non-regular switches
            Dictionary<string, string> switches = new Dictionary<string, string>();

            // Arguments are taken two at a time as switch and value. For '-tags a b' the pairs are
            // ('-tags','a') and ('b',''), so an odd last argument gets an empty value and then
            // fails below as an unknown switch. A repeated switch makes Dictionary.Add throw.
            int k = 0;
            while (k < args.Length)
            {
                switches.Add(args[k], (args.Length > k + 1) ? args[k + 1] : "");
                k += 2;
            }

            // Now play with the arguments we have and store them
            string indexingPath = null;
            string tags = "";
            string updatesFolder = null;
            string appExePath = null;

            if (switches.Keys.Count > 0)
            {
                foreach (string s in switches.Keys)
                {
                    if (s.Equals("-index", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The folder must exist before anything runs, and the trimmed path is what
                        // gets stored.
                        if (Directory.Exists(switches[s].Trim()))
                            indexingPath = switches[s].Trim().Length == 0 ? null : switches[s].Trim();
                        else
                            throw new Exception("Specified Folder '" + switches[s] + "' doesn't exist");
                    }
                    else if (s.Equals("-tags", StringComparison.InvariantCultureIgnoreCase))
                        tags = ((switches[s].Trim().Length == 0) ? "" : switches[s].Trim());
                    else if (s.Equals("-updatesfolder", StringComparison.InvariantCultureIgnoreCase))
                        updatesFolder = ((switches[s].Trim().Length == 0) ? "" : switches[s].Trim());
                    else if (s.Equals("-appexepath", StringComparison.InvariantCultureIgnoreCase))
                        appExePath = ((switches[s].Trim().Length == 0) ? "" : switches[s].Trim());
                    else
                        throw new Exception("Invalid Command Line Switch : " + s);
                }

                if (indexingPath != null)
                {
                    if (updatesFolder != null || appExePath != null)
                        throw new Exception("You must either run the indexing or the updating service, not both");
                }

                // Updating needs both -updatesfolder and -appexepath. When neither they nor -index
                // is given, as with only -tags, the update path still runs with null paths, and
                // FileUpdater's missing-folder exception is caught and printed by updateApp.
                if ((updatesFolder != null && appExePath == null)
                    || (updatesFolder == null && appExePath != null))
                    throw new Exception("To run the indexing service you must set both the updates and " +
                        "application executable paths");

                Updater upd = new Updater(indexingPath, tags, updatesFolder, appExePath);
                if (indexingPath != null)
                    upd.generateIndex();
                else
                    upd.updateApp();
            }
            else
                Console.Out.WriteLine("Nothing to do");
        }
    }
}
