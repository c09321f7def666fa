/*
 * Checks the second program, which calls Crypt2, both through Main and by reflection on its
 * Program class. Main always ends at the licence check, because UnlockComponent always refuses.
 * The parsing and directory walk are therefore reached directly: ParseCommandLine is invoked with
 * its out parameters, and ProcessDirectory is run after a Crypt2 is placed in the private
 * chilkatMd5 field.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

namespace MD5_Checksum.Tests
{
    public class Program2Tests : ScanFolderTest
    {
        /// <summary>
        /// Program is looked up in the assembly that also holds Crypt2.
        /// </summary>
        private static readonly Type program = typeof(Chilkat.Crypt2).Assembly.GetType("MD5_Checksum.Program");

        [Fact]
        public void StopsAtTheLicenceCheckBeforeTouchingAnyFile()
        {
            var (code, output) = RunMain("MD5_Checksum.2", "-startDir", scan, "-xmlPath", manifest);

            Assert.Equal(12, code);
            Assert.Contains("Chilkat object creation error: ", output);
            Assert.False(File.Exists(manifest));
        }

        /// <summary>
        /// Calls ParseCommandLine; the result holds its return value, then startDir, xmlPath,
        /// filePath, bRecursive and bVerification.
        /// </summary>
        private static object[] Parse(params string[] args)
        {
            var call = new object[] { args, null, null, null, null, null };
            // Invoke writes the out values back into slots 1 to 5 of the same array, and slot 0 is
            // then overwritten with the return value.
            call[0] = program.GetMethod("ParseCommandLine").Invoke(null, call);
            return call;
        }

        [Fact]
        public void ParseCommandLineRules()
        {
            // -v is refused when it is combined with -filePath.
            Assert.False((bool)Parse("-startDir", "scan", "-xmlPath", "m.xml", "-v", "-filePath", "a.txt")[0]);
            // A stray argument that is not a switch is refused.
            Assert.False((bool)Parse("stray", "-startDir", "scan", "-xmlPath", "m.xml")[0]);

            string cwd = Directory.GetCurrentDirectory();
            // Switch names match regardless of case, and relative folders are made absolute
            // against the current directory. -filePath keeps its text as typed, and -nr sets the
            // recursion flag to false.
            Assert.Equal(new object[] { true, Path.Combine(cwd, "scan"), Path.Combine(cwd, "m.xml"), "sub/b.txt", false, false },
                Parse("-filePath", "sub/b.txt", "-STARTDIR", "scan", "-xmlPath", "m.xml", "-nr"));
            // -v with no -filePath still parses, leaving filePath empty and both flags true.
            Assert.Equal(new object[] { true, Path.Combine(cwd, "scan"), Path.Combine(cwd, "m.xml"), "", true, true },
                Parse("-v", "-startDir", "scan", "-xmlPath", "m.xml"));
        }

        [Fact]
        public void GenerationBehindTheLicenceCheckSkipsTheManifest()
        {
            // What Main does once the licence check has passed.
            program.GetField("chilkatMd5", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new Chilkat.Crypt2 { HashAlgorithm = "md5" });
            string inside = Path.Combine(scan, "manifest.xml");
            // The second start folder is typed with a trailing separator.
            foreach (string startDir in new[] { scan, scan + "/" })
            {
                object code;
                using (XmlWriter writer = XmlWriter.Create(inside))
                {
                    writer.WriteStartElement("FCIV");
                    // The test writes the FCIV root element itself, so ProcessDirectory only adds
                    // FILE_ENTRY elements inside it, and the manifest path passed in is the one to
                    // leave out.
                    code = program.GetMethod("ProcessDirectory", BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { writer, startDir, startDir, inside, true, 0 });
                    writer.WriteEndElement();
                }

                Assert.Equal(0, Convert.ToInt32(code));
                Assert.Equal(new[] { "a.txt " + EmptyMd5, "sub/b.txt " + AbcMd5 }, Entries(inside));
            }
        }
    }
}
