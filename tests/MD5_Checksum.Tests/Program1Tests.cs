/*
 * Checks the first program end to end by running its Main the way users do. It is run against the
 * temporary scan folder from ScanFolderTest and the resulting manifest entries and exit codes are
 * compared. The cases cover recursive and non-recursive generation, a start folder with a trailing
 * separator, and each failing input with its own exit code.
 */
using System.IO;
using Xunit;

namespace MD5_Checksum.Tests
{
    public class Program1Tests : ScanFolderTest
    {
        [Fact]
        public void GenerationListsEveryFileRelativeToStartDirWithItsMd5()
        {
            var (code, _) = RunMain("MD5_Checksum", "-startDir", scan, "-xmlPath", manifest);

            Assert.Equal(0, code);
            Assert.Equal(new[] { "a.txt " + EmptyMd5, "sub/b.txt " + AbcMd5 }, Entries(manifest));

            // A start folder typed with a trailing separator, holding the manifest it writes.
            string inside = Path.Combine(scan, "manifest.xml");
            // Writing the manifest inside the scanned folder must leave it out of its own entries,
            // and the trailing separator must not change the relative names.
            Assert.Equal(0, RunMain("MD5_Checksum", "-startDir", scan + "/", "-xmlPath", inside).code);
            Assert.Equal(new[] { "a.txt " + EmptyMd5, "sub/b.txt " + AbcMd5 }, Entries(inside));
        }

        [Fact]
        public void NonRecursiveGenerationListsOnlyTheTopFolder()
        {
            var (code, _) = RunMain("MD5_Checksum", "-startDir", scan, "-xmlPath", manifest, "-nr");

            Assert.Equal(0, code);
            // With -nr, sub/b.txt is left out and only a.txt from the top folder is listed.
            Assert.Equal(new[] { "a.txt " + EmptyMd5 }, Entries(manifest));
        }

        [Fact]
        public void ErrorsEndWithTheirCodes()
        {
            // -xmlPath given as the last argument, with no value after it, prints usage and ends
            // with 4.
            var (code, output) = RunMain("MD5_Checksum", "-startDir", scan, "-xmlPath");
            Assert.Equal(4, code);
            Assert.Contains("usage:", output);

            Assert.Equal(2, RunMain("MD5_Checksum", "-startDir", Path.Combine(root, "none"), "-xmlPath", manifest).code);

            string underAFile = Path.Combine(scan, "a.txt", "manifest.xml");
            Assert.Equal(3, RunMain("MD5_Checksum", "-startDir", scan, "-xmlPath", underAFile).code);

            // A link to a path that does not exist makes hashing fail partway, giving 5 and
            // leaving no manifest behind.
            File.CreateSymbolicLink(Path.Combine(scan, "sub", "dangling"), Path.Combine(root, "none"));
            Assert.Equal(5, RunMain("MD5_Checksum", "-startDir", scan, "-xmlPath", manifest).code);
            Assert.False(File.Exists(manifest));
        }
    }
}
