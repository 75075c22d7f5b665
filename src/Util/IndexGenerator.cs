/*
 * Writes repo.index into a folder as one Base64 line per entry, each line produced by SimpleAES.
 * generateIndex takes the sorted relative paths from WalkDirectoryTree, skips excluded files, and
 * adds an encrypted 'path|md5|size' line for each of the others. It then decrypts every line again
 * to check that it parses and that its file still exists. Finally it puts an encrypted
 * 'ValidTags=' header first and an encrypted '|@EOF@n|' mark last, and writes the result. The
 * constructor prepares folderPath and baseUri, which WalkDirectoryTree uses to turn full file
 * paths into paths relative to the folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;

namespace RocketLauncher.Updater.Util
{
    public class IndexGenerator
    {
        private static string INDEX_FILENAME = "repo.index";

        private string folderPath;
        private string tags;
        private Uri baseUri;

        public IndexGenerator(string folderPath, string tags)
        {
            // The trailing backslash makes the Uri treat the folder as a directory. Then
            // MakeRelativeUri yields 'sub/x.dll' for a file in subfolder sub, instead of a path
            // that starts with the folder's own name, and folderPath plus that relative path
            // rebuilds the full path.
            if (!folderPath.EndsWith("\\"))
                folderPath += "\\";

            this.folderPath = folderPath;
            this.tags = tags;
            this.baseUri = new Uri(Path.GetFullPath(folderPath));
        }

        public void generateIndex()
        {
            if (!Directory.Exists(folderPath))
                return;

            Console.Out.WriteLine("Generating index for folder '" + folderPath + "'");

            DirectoryInfo dir = new DirectoryInfo(folderPath);
            List<string> fileList = WalkDirectoryTree(dir);

            // Sorting fixes the line order of the index, whatever order the file system lists
            // entries in.
            fileList.Sort();

            SimpleAES encrypter = new SimpleAES();
            List<string> index = new List<string>();

            // These files are left out of the index.
            List<string> ignoreFiles = new List<string>();
            ignoreFiles.Add("RocketLauncher.ahk");
            ignoreFiles.Add("Daemon\\RocketLauncherDaemon.ahk");
            ignoreFiles.Add("Daemon\\RocketLauncherDaemon.ahk.ini");
            ignoreFiles.Add("Daemon\\RocketLauncherDaemon.ico");

            foreach (string s in fileList)
            {
                string rocketFile = folderPath + s;
                // Ignore entries are relative paths with backslashes, the form WalkDirectoryTree
                // produces, and they match in any case. A file whose name ends in thumbs.db is
                // skipped at any depth.
                if (s.ToLower().EndsWith("thumbs.db") ||
                    ignoreFiles.Contains(s, StringComparer.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                string md5hash = "";
                using (var md5 = new MD5CryptoServiceProvider())
                {
                    using (var stream = File.OpenRead(rocketFile))
                    {
                        byte[] hash = md5.ComputeHash(stream);
                        // The hash is written as lowercase hex with no dashes: 32 characters for
                        // MD5's 16 bytes.
                        md5hash = BitConverter.ToString(hash).Replace("-", "").ToLower();
                    }
                }

                if (md5hash.Trim().Length > 0)
                {
                    // Each entry joins path, hash and byte size with '|', and its encrypted Base64
                    // text becomes one line of the file.
                    string data = s + "|" + md5hash + "|" + new FileInfo(rocketFile).Length;
                    string encData = encrypter.Encrypt(data);

                    index.Add(encData);
                }
                else
                {
                    throw new Exception("Error Calculation MD5 hash for " + s);
                }
            }

            // Round-trip check: each line must decrypt to text that does not start with '|' and
            // splits into exactly three fields, and its file must still exist. Any failure throws
            // before the index file is written.
            foreach (string line in index)
            {
                string decData = encrypter.Decrypt(line);

                int idx = decData.IndexOf("|");
                if (idx > 0)
                {
                    string[] data = decData.Split('|');
                    if (data.Length == 3)
                    {
                        string nrelPath = data[0];
                        string npath = folderPath + nrelPath;

                        if (!File.Exists(npath))
                            throw new Exception("File '" + nrelPath + "' was indexed, but doesn't seem to exist anymore");
                    }
                    else
                        throw new Exception("Invalid data found, not all elements were filled");
                }
                else
                    throw new Exception("Error parsing data : " + decData);
            }

            // Add the tag header
            bool tagsok = (tags != null && tags.Trim().Length > 0);
            // Blank or whitespace-only tags give an empty header value; any other tags string is
            // kept untrimmed.
            string tagHeader = "ValidTags=" + (tagsok ? tags : "");
            string encTagHeader = encrypter.Encrypt(tagHeader);
            // Inserted at position 0, so the header is always the first line.
            index.Insert(0, encTagHeader);

            // Verify no trouble with the tag header
            string decTagHeader = encrypter.Decrypt(encTagHeader);
            if (!decTagHeader.Equals(tagHeader))
                throw new Exception("Error encrypting tag header");

            // Add the EOF mark
            string eofMark = "|@EOF@" + index.Count + "|";
            // The count is taken after the header was added, so it covers the header plus the
            // entries. With three files the mark is '|@EOF@4|' and the file ends up with five
            // lines.
            string encEofMark = encrypter.Encrypt(eofMark);
            index.Add(encEofMark);

            // Verify no trouble with the EOF data
            string decEofMark = encrypter.Decrypt(encEofMark);
            if (!decEofMark.Equals(eofMark))
                throw new Exception("Error encrypting EOF");

            // WriteAllLines replaces any index file already there.
            System.IO.File.WriteAllLines(folderPath + "\\" + INDEX_FILENAME, index);
            Console.Out.WriteLine("Index generation finished");
        }

        /// <summary>
        /// Collects paths relative to baseUri for every file under root, with each folder's files
        /// before its subfolders. Access errors are rethrown, and a folder that has vanished is
        /// printed and skipped.
        /// </summary>
        private List<string> WalkDirectoryTree(DirectoryInfo root)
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
                // A file named repo.index is left out at every depth, not only at the top.
                foreach (FileInfo fi in files)
                {
                    // Make the relative path
                    Uri u = new Uri(fi.FullName);

                    // Ignore the index file...obviously.
                    if (fi.Name.Equals(INDEX_FILENAME, StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    Uri relativeUri = baseUri.MakeRelativeUri(u);

                    // MakeRelativeUri escapes characters such as spaces as %20. The text is
                    // therefore unescaped, and its forward slashes are turned into backslashes to
                    // match the ignore list and the way generateIndex rebuilds full paths.
                    string urelPath = Uri.UnescapeDataString(relativeUri.ToString());
                    if (urelPath.IndexOf("/") > 0)
                        urelPath = urelPath.Replace("/", "\\");

                    list.Add(urelPath);
                }

                // Now find all the subdirectories under this directory.
                subDirs = root.GetDirectories();

                foreach (DirectoryInfo dirInfo in subDirs)
                {
                    // Folders whose names start with .git, in any case, are left out along with
                    // everything under them.
                    if (dirInfo.Name.StartsWith(".git", StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    // Resursive call for each subdirectory.
                    list.AddRange(WalkDirectoryTree(dirInfo));
                }
            }

            return list;
        }
    }
}
