/*
 * Static file-system helpers: a recursive walk that reports every file and folder with its path
 * relative to the starting folder, and a recursive delete. They also compute relative paths and
 * create directories, hiding each newly created folder whose name begins with a dot. The walk and
 * the delete both handle the files of a folder before descending into its subfolders.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace evlalin.uiInstaller
{
    public class DirectoryTools
    {
        /// <summary>
        /// The callback receives (isFile, fullPath, relativePath). Files come first, then each
        /// subfolder is reported before its own contents, so a consumer always sees a folder before
        /// anything inside it.
        /// </summary>
        private static void ForEachInDirectoryImpl(DirectoryInfo relativeRoot, DirectoryInfo directoryInfo, Action<bool, string, string> callback)
        {
            if (relativeRoot == null) throw new ArgumentNullException(nameof(relativeRoot));
            if (directoryInfo == null) throw new ArgumentNullException(nameof(directoryInfo));
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            foreach (var file in directoryInfo.EnumerateFiles())
            {
                callback.Invoke(true, file.FullName, RelativizePath(relativeRoot.FullName, file.FullName));
            }

            foreach (var directory in directoryInfo.EnumerateDirectories())
            {
                callback.Invoke(false, directory.FullName, RelativizePath(relativeRoot.FullName, directory.FullName));

                ForEachInDirectoryImpl(relativeRoot, directory, callback);
            }
        }

        public static void ForEachInDirectory(DirectoryInfo directoryInfo, Action<bool, string, string> callback)
        {
            if (directoryInfo == null) throw new ArgumentNullException(nameof(directoryInfo));
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            ForEachInDirectoryImpl(directoryInfo, directoryInfo, callback);
        }

        /// <summary>
        /// Deletes bottom-up: files first, then subfolders recursively, and only then the now-empty
        /// folder itself. Any failure stops the deletion partway.
        /// </summary>
        public static void DeleteDirectory(DirectoryInfo directoryInfo)
        {
            if (directoryInfo == null) throw new ArgumentNullException(nameof(directoryInfo));

            foreach (var file in directoryInfo.EnumerateFiles())
            {
                file.Delete();
            }

            foreach (var directory in directoryInfo.EnumerateDirectories())
            {
                DeleteDirectory(directory);
            }

            directoryInfo.Delete();
        }

        /// <summary>
        /// Makes a case-insensitive prefix test, then strips the prefix and one separator. For
        /// example, parent C:\a and path C:\a\b\c.txt give b\c.txt, and with parent C:\a\ the
        /// remainder is already b\c.txt. Parent C:\a against C:\ab is rejected, because the rest,
        /// b, starts with no separator.
        /// </summary>
        public static string RelativizePath(string parent, string path)
        {
            if (!path.StartsWith(parent, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Cannot relativize path `{path}' against `{parent}'");

            var relative = path.Substring(parent.Length);

            if (relative.StartsWith(Path.DirectorySeparatorChar.ToString()))
                return relative.Substring(1);

            if (parent.EndsWith(Path.DirectorySeparatorChar.ToString()))
                return relative;

            throw new ArgumentException($"Cannot relativize path `{path}' against `{parent}'");
        }

        /// <summary>
        /// Returns the ancestors ordered from the root down, excluding the directory itself, by
        /// inserting each parent at the front. For example, C:\x\y\z gives C:\, C:\x, C:\x\y.
        /// </summary>
        public static List<DirectoryInfo> GetAllSuperDirectories(DirectoryInfo directoryInfo)
        {
            var dirs = new List<DirectoryInfo>();

            DirectoryInfo current;

            for (current = directoryInfo.Parent; current != null; current = current.Parent)
                dirs.Insert(0, current);

            return dirs;
        }

        public static void CreateDirectoryAndHideDotDirectories(string directoryPath)
        {
            if (directoryPath == null) throw new ArgumentNullException(nameof(directoryPath));

            CreateDirectoryAndHideDotDirectories(new DirectoryInfo(directoryPath));
        }

        public static void CreateDirectoryAndHideDotDirectories(DirectoryInfo directoryInfo)
        {
            if (directoryInfo == null) throw new ArgumentNullException(nameof(directoryInfo));
            // Does nothing, and changes no attribute, when the target already exists.
            if (directoryInfo.Exists) return;

            foreach (var superDir in GetAllSuperDirectories(directoryInfo))
            {
                if (superDir.Exists)
                    continue;

                superDir.Create();
                // Refresh reloads the cached state so that the Attributes read inside the |= below
                // reflects the folder that now exists.
                superDir.Refresh();

                // Only folders created here are hidden; dot-folders that already existed are
                // passed over by the continue above.
                if (superDir.Name.StartsWith(".", StringComparison.OrdinalIgnoreCase))
                    superDir.Attributes |= FileAttributes.Hidden;
            }

            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
                directoryInfo.Refresh();

                if (directoryInfo.Name.StartsWith(".", StringComparison.OrdinalIgnoreCase))
                    directoryInfo.Attributes |= FileAttributes.Hidden;
            }
        }
    }
}
