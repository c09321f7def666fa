/*
 * Parses command-line flags into a start folder, an output path and a recursion switch, then walks
 * the folder depth-first and writes one FILE_ENTRY per file, the output file aside, inside an FCIV
 * root element. Every file is hashed with a single shared MD5 instance. ProcessDirectory calls
 * itself for each subfolder and shares the writer, the base directory and a running file counter
 * by reference. An error on a file becomes a ReturnCodes value that is passed back up, and Main
 * maps exceptions to codes. After the writer is closed, any failure deletes the output file, and
 * the code is returned as the exit status.
 */
using System;
using System.Xml;
using System.IO;
using System.Security.Cryptography;

namespace MD5_Checksum
{
    class Program
    {
        /// <summary>
        /// Remembers which flag was seen last, so the next argument is assigned to it; while
        /// unassigned, values are ignored.
        /// </summary>
        private enum CommandlineFlags
        {
            unassigned,
            startDir,
            xmlPath,
        }

        /// <summary>
        /// One instance is reused for every file, and ComputeHash is only ever called one file at a
        /// time.
        /// </summary>
        private static MD5 md5 = MD5.Create();

        [STAThread]
        static int Main(string[] args)
        {
            ReturnCodes errorcode = ReturnCodes.errSuccess;
            string startDir;
            string xmlPath = "";
            int fileCounter = 0;
            bool bRecursive;

            try
            {
                // Parse commandline input
                if (!ParseCommandLine(ref args, out startDir, out xmlPath, out bRecursive))
                {
                    errorcode = ReturnCodes.errInvalidCommandline;
                    // Returning from inside the try exits Main at once, so here and for a bad
                    // start folder the failure message and output deletion below are skipped.
                    return (int)errorcode;
                }
                if(Directory.Exists(startDir) != true)
                {
                    System.Console.WriteLine("startDir \"{0}\" cannot be found.", startDir);
                    errorcode = ReturnCodes.errBadStartDir;
                    return (int)errorcode;
                }
                System.Console.WriteLine("Starting checksum generation...");
                // xmlPath is already a full path from ParseCommandLine, so its parent is the
                // folder that must exist before XmlWriter.Create can open the file.
                if (Directory.GetParent(xmlPath).Exists != true)
                {
                    Directory.CreateDirectory(Directory.GetParent(xmlPath).ToString());
                }


                // Checksum generation
                using (XmlWriter writer = XmlWriter.Create(xmlPath))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("FCIV");
                    writer.WriteWhitespace("\n");

                    // startDir is passed both as the folder to scan and as the base that relative
                    // names are cut from; the root element is closed even when an error code comes
                    // back, and the file is deleted afterwards.
                    errorcode = ProcessDirectory(writer, ref startDir, ref startDir, ref xmlPath, ref bRecursive, ref fileCounter);

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            catch (System.Security.SecurityException e)
            {
                errorcode = ReturnCodes.errSecurity;
                System.Console.WriteLine("Error: Cannot run this utility from a network share due your .NET security settings - copy it to your local hard drive instead.");
                System.Console.WriteLine("Details:\n{0}", e.Message);
            }
            catch (System.IO.PathTooLongException)
            {
                // This handler must stay before the IOException one because PathTooLongException
                // derives from IOException.
                errorcode = ReturnCodes.errPathTooLong;
            }
            catch (System.IO.IOException)
            {
                errorcode = ReturnCodes.errCannotCreateXMLOut;
                System.Console.WriteLine("Error: Output file cannot be created at specified xmlPath \"{0}\"", xmlPath);
            }
            catch (System.UnauthorizedAccessException)
            {
                errorcode = ReturnCodes.errCannotCreateXMLOut;
                System.Console.WriteLine("Error: Output file cannot be created at specified xmlPath \"{0}\"", xmlPath);
            }
            catch (System.Exception e)
            {
                errorcode = ReturnCodes.errUnknown;
                System.Console.WriteLine("\nCaught an unexpected exception of type '{0}' with message:\n{1}\n", e.GetType(), e.Message);
                System.Console.WriteLine("Stack trace:\n{0}\n", e.StackTrace);
            }
            if (errorcode == ReturnCodes.errSuccess)
            {
                System.Console.WriteLine("Completed the total of " + fileCounter + " files.");
                System.Console.WriteLine("Successfully completed checksum generation.");
            }
            else
            {
                // Runs only after the using block has disposed the writer, so the file is closed
                // and can be deleted, leaving no partial manifest.
                if (File.Exists(xmlPath))
                {
                    File.Delete(xmlPath);
                }
                System.Console.WriteLine("Failed to complete checksum generation with the error code " + (int)errorcode + ".");
            }
            return (int)errorcode;
        }

        static ReturnCodes ProcessDirectory(XmlWriter writer, ref string directory, ref string baseDir, ref string xmlPath, ref bool bRecursive, ref int fileCounter)
        {
            string path;
            string filechecksum;
            string filename;
            // Index where the relative name starts: for baseDir "C:\data" (length 7) the separator
            // is also skipped, so "C:\data\sub\a.txt" becomes "sub\a.txt"; for a baseDir already
            // ending in a separator, such as "C:\", no extra character is skipped.
            int relDirIndex = baseDir.Length;
            if (baseDir[baseDir.Length - 1] != Path.DirectorySeparatorChar) relDirIndex++;
            ReturnCodes retCode;
            
            // Files of this folder are written before any subfolder is entered, so entries come
            // out folder by folder in depth-first order.
            foreach (string file in Directory.GetFiles(directory))
            {
                // The output file is open for writing during the walk, so it is not listed.
                if (file == xmlPath) continue;

                // fileCounter is shared across all recursion levels, so progress lines appear at
                // every 50th file overall (50, 100, ...), not per folder.
                fileCounter++;
                if (fileCounter % 50 == 0) System.Console.WriteLine("Processing file number {0}...", fileCounter);

                // GetFiles returns paths that already include the rooted directory, so Combine
                // yields the file path unchanged.
                path = Path.Combine(directory, file);
                filename = path.Substring(relDirIndex);

                // Calculate MD5 checksum
                try
                {
                    // An error on any file stops the whole walk; entries already written stay in
                    // the output until Main deletes the file.
                    filechecksum = CalculateChecksum(path);
                }
                catch (PathTooLongException)
                {
                    System.Console.WriteLine("Error - file path is too long : \"{0}\".", path);
                    retCode = ReturnCodes.errPathTooLong;
                    goto Error;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    System.Console.WriteLine("Error - cannot open file: \"{0}\".", path);
                    retCode = ReturnCodes.errCannotOpenFile;
                    goto Error;
                }

                // Write the file entry
                writer.WriteStartElement("FILE_ENTRY");
                writer.WriteElementString("name", filename);
                writer.WriteElementString("MD5", filechecksum);
                writer.WriteEndElement();
                writer.WriteWhitespace("\n");
                // Flushing after each entry pushes it to the output stream right away.
                writer.Flush();
            }
            if (bRecursive != false)
            {
                foreach (String subdir in Directory.GetDirectories(directory))
                {
                    path = Path.Combine(directory, subdir);

                    // Recursive call
                    retCode = ProcessDirectory(writer, ref path, ref baseDir, ref xmlPath, ref bRecursive, ref fileCounter);

                    // The first failing subfolder stops its remaining siblings, and its code is
                    // passed unchanged up to Main.
                    if (retCode != ReturnCodes.errSuccess) // error happened
                        goto Error;
                }
            }
            return ReturnCodes.errSuccess;
        Error:
            return retCode;
        }

        /// <summary>
        /// Hashes the whole file contents and returns standard Base64, so a 16-byte MD5 becomes 24
        /// characters ending in "==".
        /// </summary>
        static string CalculateChecksum(string file)
        {
            // Open a file FileStream
            using (FileStream fs = File.OpenRead(file))
            {
                // Hash the file
                byte[] hash = md5.ComputeHash(fs);

                // Convert the hash to a Base64 string
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Flags are matched case-insensitively, and each value goes to the last flag seen. For
        /// example, "-startDir a b" ends with b, and arguments before any flag are ignored. Values
        /// are made absolute against the current working directory, and exceptions raised here
        /// reach Main's handlers. Recursion stays on unless -nr appears anywhere.
        /// </summary>
        public static bool ParseCommandLine(ref string[] args, out string startDir, out string xmlPath, out bool bRecursive)
        {
            startDir = "";
            xmlPath = "";
            bRecursive = true;

            CommandlineFlags cmdLineFlag = CommandlineFlags.unassigned;

            foreach (string arg in args)
            {
                string lowerArg = arg.ToLower();

                if (lowerArg == "-startdir")
                {
                    cmdLineFlag = CommandlineFlags.startDir;
                    continue;
                }
                else if (lowerArg == "-xmlpath")
                {
                    cmdLineFlag = CommandlineFlags.xmlPath;
                    continue;
                }
                else if (lowerArg == "-nr")
                {
                    bRecursive = false;
                    continue;
                }

                switch (cmdLineFlag)
                {
                    case CommandlineFlags.startDir:
                        startDir = Path.GetFullPath(arg);
                        break;

                    case CommandlineFlags.xmlPath:
                        xmlPath = Path.GetFullPath(arg);
                        break;
                }
            }

            // Both paths are required, so a flag given without a value leaves its path empty and
            // fails here.
            if (startDir.Length == 0 || xmlPath.Length == 0)
            {
                System.Console.WriteLine("Error - bad command line");
                System.Console.WriteLine("usage: syvavex.exe -startDir <start directory> -xmlPath <XML output directory> [-nr]");
                System.Console.WriteLine("-startDir : Path to the directory to start the checksum generation/validation. The path can be absolute or relative to the current working directory.");
                System.Console.WriteLine("-xmlPath: Path to the output xml file. The path can be absolute or relative to the current working directory.");
                System.Console.WriteLine("-nr (optional): Non recursive.");
                return false;
            }
            return true;
        }
    }
}
