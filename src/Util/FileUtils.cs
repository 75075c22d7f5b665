using System;
using System.Linq;
using System.IO;

namespace RocketLauncher.Updater.Util
{
    public class FileUtils
    {
        /// <summary>
        /// Empties FolderName but never deletes FolderName itself.
        /// </summary>
        public static void clearFolder(string FolderName, bool recurseDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(FolderName);

            foreach (FileInfo fi in dir.GetFiles())
            {
                fi.Delete();
            }

            if (recurseDirs)
            {
                foreach (DirectoryInfo di in dir.GetDirectories())
                {
                    // The subfolder is emptied first because a non-recursive Delete fails on a
                    // non-empty folder.
                    clearFolder(di.FullName, true);
                    di.Delete();
                }
            }
        }

        /// <summary>
        /// Builds a path from basePath's directory to absolutePath, using "\\" separators.
        /// basePath's last part counts as a folder only when basePath ends with a separator. For
        /// example, base "C:\a\b\" and "C:\a\c\f.txt" give "..\c\f.txt". Empty input or different
        /// roots return absolutePath unchanged.
        /// </summary>
        public static string getRelativePathFromFull(string basePath, string absolutePath,
                        bool forcedotatbeginning)
        {
            string retPath = null;

            // A null input is treated as empty, which skips the relative computation.
            string fbasePath = (basePath == null) ? "" : basePath.Trim();
            string fabsolutePath = (absolutePath == null) ? "" : absolutePath.Trim();

            // If the absolute path length is 0 then it certainly cannot be
            // anywhere inside the path specified.
            // Also they have to share the same root, i.e. drive name
            if (fbasePath.Length > 0 && fabsolutePath.Length > 0 &&
                Path.GetPathRoot(fbasePath.ToUpper()).Equals(Path.GetPathRoot(fabsolutePath.ToUpper())))
            {
                char[] charSep = { '\\', '/' };
                string[] srcParts, destParts;

                // We need the destination path without the filename in the same found
                // directories in the source (here only the directories are relevant)
                string destinationPath = (System.IO.Path.GetDirectoryName(fabsolutePath) == null) ?
                            Path.GetPathRoot(fabsolutePath.ToUpper()) :
                            Path.GetDirectoryName(fabsolutePath);
                // GetDirectoryName returns null for a root such as "C:\", so the root itself is
                // used.
                string sourcePath = (System.IO.Path.GetDirectoryName(fbasePath) == null) ?
                            Path.GetPathRoot(fbasePath.ToUpper()) :
                            Path.GetDirectoryName(fbasePath);

                String filename = ((Path.GetFileName(fabsolutePath) == null) ? "" : Path.GetFileName(fabsolutePath));

                // Split the source and destination directories into their subdirs
                srcParts = sourcePath.Split(charSep);
                destParts = destinationPath.Split(charSep);

                // Start comparing them at the beginning
                int maxCmp = srcParts.Length;
                int destLength = destParts.Length;

                bool diff = false;
                int curCmp = 0;
                int startIndex = 0;
                while (diff == false && destLength > 0 && curCmp < destLength)
                {
                    // Parts are compared case-insensitively. Matching stops when the base runs out
                    // of parts or a part differs.
                    if (curCmp >= maxCmp || !(destParts[curCmp].ToUpper().Equals(srcParts[curCmp].ToUpper())))
                        diff = true;
                    else
                    {
                        ++curCmp;
                        ++startIndex;
                    }
                }

                // Now create the relative path at the destination
                string relPath = "";
                for (int i = startIndex; i < destLength; ++i)
                {
                    // An empty part ends the build. A root like "C:\" splits into "C:" and "".
                    if (destParts[i].Length <= 0)
                        break;

                    relPath += destParts[i] + "\\";
                }

                // Count the subdirs in the found destination path that have to be
                // considered relative to it, i.e. a .\sub, is a "sub" but is BELOW
                // the found path, so this must not be counted.
                int nrSubDirs = Math.Abs(maxCmp - curCmp);
                // Each base part below the common prefix adds one "..\".
                if (nrSubDirs > 0)
                {
                    // If the last source path element is empty then there's a \ at the end,
                    // it's NOT a sub dir !
                    if (srcParts[maxCmp - 1].Length > 0)
                    {
                        while (nrSubDirs > 0)
                        {
                            --nrSubDirs;
                            relPath = "..\\" + relPath;
                        }
                    }
                }

                retPath = relPath + filename;
            }

            // If there's NO relative path possible return the passed path
            // as absolute one. Also, remove any \ at the end.
            if (retPath == null)
                retPath = absolutePath;
            // A trailing separator is dropped, e.g. "sub\" becomes "sub".
            if (retPath != null && retPath.EndsWith("\\"))
                retPath = retPath.Substring(0, retPath.Length - 1);

            // The absolute path without a trailing \ for the comparison below.
            String absNoSlash = absolutePath;
            if (absolutePath != null && absolutePath.EndsWith("\\"))
                absNoSlash = absolutePath.Substring(0, absolutePath.Length - 1);

            // Prefix with .\ only if the result differs from the absolute path.
            if (forcedotatbeginning && !retPath.StartsWith(".") && !retPath.StartsWith("\\\\")
                && retPath.ToUpper().CompareTo(absNoSlash.ToUpper()) != 0)
                retPath = ".\\" + retPath;

            // Return what we have
            return retPath;
        }

    }
}
