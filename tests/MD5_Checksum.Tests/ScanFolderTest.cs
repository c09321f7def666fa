using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

// The programs write to Console, which the tests capture, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MD5_Checksum.Tests
{
    /// <summary>
    /// Each test gets a fresh temporary folder holding scan/a.txt (empty) and scan/sub/b.txt
    /// ("abc"); the manifest goes beside scan, outside the scanned folder.
    /// </summary>
    public abstract class ScanFolderTest : IDisposable
    {
        protected const string EmptyMd5 = "1B2M2Y8AsgTpgAmY7PhCfg==";
        protected const string AbcMd5 = "kAFQmDzST7DWlj99KOF/cg==";

        protected readonly string root = Directory.CreateTempSubdirectory().FullName;
        protected readonly string scan;
        protected readonly string manifest;

        protected ScanFolderTest()
        {
            scan = Path.Combine(root, "scan");
            manifest = Path.Combine(root, "manifest.xml");
            Directory.CreateDirectory(Path.Combine(scan, "sub"));
            File.WriteAllText(Path.Combine(scan, "a.txt"), "");
            File.WriteAllText(Path.Combine(scan, "sub", "b.txt"), "abc");
        }

        public void Dispose() => Directory.Delete(root, true);

        /// <summary>
        /// Starts the named program's Main with the arguments, as its users do, and returns the
        /// exit code and everything it printed.
        /// </summary>
        protected static (int code, string output) RunMain(string assemblyName, params string[] args)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                var code = (int)Assembly.Load(assemblyName).EntryPoint.Invoke(null, new object[] { args });
                return (code, output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// The manifest's FILE_ENTRY elements as "name MD5" lines, in file order.
        /// </summary>
        protected static string[] Entries(string path) =>
            XDocument.Load(path).Root.Elements("FILE_ENTRY")
                .Select(e => e.Element("name").Value + " " + e.Element("MD5").Value).ToArray();
    }
}
