/*
 * Exercises DirectoryTools on real files under the random Root from TemporaryDirectory. Root does
 * not exist until a test creates something under it. xUnit makes a new instance for each test and
 * disposes it, so each test starts from an empty path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace evlalin.uiInstaller.Tests
{
    public class DirectoryToolsTests : TemporaryDirectory
    {
        private void CreateTree()
        {
            // Creating sub/deeper also creates Root, which must exist before the two empty files
            // are written.
            Directory.CreateDirectory(Path.Combine(Root, "sub", "deeper"));
            File.WriteAllText(Path.Combine(Root, "top.txt"), "");
            File.WriteAllText(Path.Combine(Root, "sub", "deeper", "leaf.txt"), "");
        }

        [Fact]
        public void ForEachInDirectoryGivesPathsRelativeToTheRoot()
        {
            CreateTree();
            var seen = new List<string>();

            DirectoryTools.ForEachInDirectory(new DirectoryInfo(Root),
                (isFile, absolutePath, relativePath) => {
                    // The absolute path must equal Root joined with the relative path, so relative
                    // paths have no leading separator.
                    Assert.Equal(Path.Combine(Root, relativePath), absolutePath);
                    seen.Add((isFile ? "file " : "dir ") + relativePath);
                });

            // The order is asserted exactly: a directory's files come before its subdirectories,
            // and each directory comes before its contents.
            Assert.Equal(new[] {
                "file top.txt",
                "dir sub",
                "dir " + Path.Combine("sub", "deeper"),
                "file " + Path.Combine("sub", "deeper", "leaf.txt")
            }, seen);
        }

        [Fact]
        public void RelativizePathRefusesAPathOutsideItsParent()
        {
            var parent = Path.Combine(Root, "app");

            Assert.Equal("bin", DirectoryTools.RelativizePath(parent + Path.DirectorySeparatorChar, Path.Combine(parent, "bin")));
            // parent + "2" starts with the same text as parent but is a sibling, so the check must
            // be by whole path segments.
            Assert.Throws<ArgumentException>(() => DirectoryTools.RelativizePath(parent, parent + "2"));
            Assert.Throws<ArgumentException>(() => DirectoryTools.RelativizePath(parent, Path.Combine(Root, "other")));
        }

        [Fact]
        public void DeleteDirectoryRemovesTheWholeTree()
        {
            CreateTree();

            DirectoryTools.DeleteDirectory(new DirectoryInfo(Root));

            Assert.False(Directory.Exists(Root));
        }

        [Fact]
        public void CreateDirectoryAndHideDotDirectoriesMakesMissingParents()
        {
            var path = Path.Combine(Root, ".app", "bin");

            // Neither Root nor .app exists yet, so all three levels must be created.
            DirectoryTools.CreateDirectoryAndHideDotDirectories(path);

            Assert.True(Directory.Exists(path));
        }
    }
}
