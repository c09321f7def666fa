/*
 * Computes MD5 checksums of files under a start directory with the Chilkat Crypt2 component, and
 * either writes them to an XML file, checks an existing XML file against fresh hashes, or adds or
 * updates the entry for a single file in an existing XML file. Main parses the command line,
 * validates the paths, then picks one of the three modes: verification when -v is given,
 * single-file when -filePath is given, otherwise full generation. Generation walks the tree
 * through ProcessDirectory, which writes one FILE_ENTRY element holding name and MD5 per file.
 * Every mode hashes through CalculateChecksum, which uses the static chilkatMd5 object, so Main
 * must unlock and configure it before any other step. The outcome becomes a ReturnCodes value, and
 * Main returns it as the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace MD5_Checksum
{
    class Program
    {
        /// <summary>
        /// Records which value the next non-flag argument fills in ParseCommandLine; unassigned
        /// means no value is expected.
        /// </summary>
        private enum CommandlineFlags
        {
            unassigned = 0,
            startDir = 1,
            xmlPath = 2,
            filePath = 3 //this flag is used for single file checksum generation
        };

        /// <summary>
        /// Shared by every checksum call; it is null until Main creates and unlocks it, so
        /// CalculateChecksum must not run before that.
        /// </summary>
        private static Chilkat.Crypt2 chilkatMd5;

        [STAThread]
        static int Main(string[] args)
        {
            // Starts as success and is overwritten by the first failure; the summary block after
            // the try block branches on its final value.
            ReturnCodes retCode = ReturnCodes.errSuccess;
            string startDir;
            string xmlPath = "";
            string filePath = "";
            bool bRecursive = true;
            bool bVerification = false;
            int fileCounter = 0;

            try
            {
                chilkatMd5 = new Chilkat.Crypt2();
                // Hashing is only attempted when the unlock call returns true; otherwise the
                // component's own error text is printed and the program exits early.
                bool previouslyUnlocked = chilkatMd5.UnlockComponent("CHILKAT_UNLOCK_CODE");
                if (previouslyUnlocked != true)
                {
                    Console.WriteLine("Chilkat object creation error: {0}", chilkatMd5.LastErrorText);
                    retCode = ReturnCodes.errChilkatLibMissing;
                    return (int)retCode;
                }
                // Selecting md5 here makes every later HashFileENC call produce an MD5 digest.
                chilkatMd5.HashAlgorithm = "md5";

                //get startDir from command line (exit app if missing as it's mandatory)
                if (ParseCommandLine(ref args, out startDir, out xmlPath, out filePath, out bRecursive, out bVerification) != true)
                { 
                    retCode = ReturnCodes.errInvalidCommandline;
                    return (int)retCode;
                }

                //startDir must exist
                if (!Directory.Exists(startDir))
                {
                    Console.WriteLine("startDir \"{0}\" cannot be found.", startDir);
                    retCode = ReturnCodes.errBadStartDir;
                    return (int)retCode;
                }

                // Verification takes priority; ParseCommandLine rejects -v combined with
                // -filePath, so at most one of the two special modes applies.
                if (bVerification)
                {
                    Console.WriteLine("Starting checksum verification...");

                    if (!File.Exists(xmlPath))
                    {
                        Console.WriteLine("xmlPath \"{0}\" does not exist.", xmlPath);
                        retCode = ReturnCodes.errInputXMLMissing;
                        return (int)retCode;
                    }

                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.IgnoreWhitespace = true;
                    using (XmlReader reader = XmlReader.Create(xmlPath, settings))
                    {
                        // When the file has no FILE_ENTRY element the do-while body never runs and
                        // verification succeeds with zero files.
                        if (reader.ReadToFollowing("FILE_ENTRY"))
                        do
                        {
                            //Read contents in FILE_ENTRY node to get the file/directory name and MD5 values in the XML.
                            //Then calculate the actual MD5 and compare it with the parsed MD5 value.
                            using (XmlReader subtree = reader.ReadSubtree())
                            {
                                fileCounter++;
                                // Prints progress every 50 entries, e.g. at 50, 100 and 150.
                                if (fileCounter % 50 == 0)
                                    Console.WriteLine("Processing file number {0}...", fileCounter);

                                subtree.MoveToContent();

                                string fileName = "";
                                string parsedMd5 = "";
                                while (subtree.Read())
                                {
                                    // Only the name and MD5 children are read; other elements are
                                    // ignored, and a missing child leaves its value as an empty
                                    // string.
                                    if (subtree.NodeType == XmlNodeType.Element &&
                                        subtree.Name == "name")
                                    {
                                        fileName = subtree.ReadString();
                                    }
                                    else if (subtree.NodeType == XmlNodeType.Element &&
                                            subtree.Name == "MD5")
                                    {
                                        parsedMd5 = subtree.ReadString();
                                    }
                                }

                                //calculate the actual MD5 based on the parsed file name,
                                string pathToStartDir = Path.Combine(startDir, fileName);
                                // The stored name is relative to startDir, so for startDir
                                // "C:\data" and name "sub\a.txt" the file hashed is
                                // "C:\data\sub\a.txt".
                                string calculatedMd5 = CalculateChecksum(pathToStartDir);

                                //compare it with the parsed MD5 value.
                                if (parsedMd5 != calculatedMd5)
                                {
                                    Console.WriteLine("The checksum value mismatch!\n\tFile: {0}\n\tValue in input XML file: {1}\n\tCalculated value: {2}",
                                        fileName,
                                        parsedMd5,
                                        calculatedMd5
                                        );

                                    // The loop keeps going after a mismatch, so every differing
                                    // file is reported, and the run ends with this code unless an
                                    // exception replaces it.
                                    retCode = ReturnCodes.errVerficationBadFile;
                                }
                            }
                        } while (reader.ReadToNextSibling("FILE_ENTRY"));
                    }
                }
                else if (filePath.Length > 0)
                {
                     Console.WriteLine("Generating a checksum on a single file \"{0}\"", filePath);

                     //save the filename with relative path to the startDir
                     string tempFilePath = filePath;
                     string writtenPath = filePath;
                     // A rooted filePath is assumed to lie under startDir: for startDir "C:\data"
                     // and "C:\data\sub\a.txt" the stored name becomes "sub\a.txt", the +1
                     // skipping the separator after the trimmed base.
                     if (Path.IsPathRooted(tempFilePath))
                     {
                         writtenPath = writtenPath.Substring(Path.TrimEndingDirectorySeparator(startDir).Length + 1);
                     }
                     else
                     {
                         // A relative filePath is both the stored name and a path under startDir,
                         // so "sub\a.txt" is hashed at "C:\data\sub\a.txt".
                         tempFilePath = Path.Combine(startDir, filePath); //interpret relative to -startDir
                     }

                     if (!File.Exists(tempFilePath))
                     {
                         Console.WriteLine("filePath \"{0}\" does not exist.", filePath);
                         retCode = ReturnCodes.errInputFileMissing;
                         return (int)retCode;
                     }

                    XmlDocument doc = new XmlDocument();
                    // In this mode the XML file must already exist; if it does not, Load throws,
                    // and the exception handlers below turn that into an error code.
                    doc.Load(xmlPath);

                    string checksumToWrite = CalculateChecksum(tempFilePath);
                    bool bFound = false;

                    XmlNode node = doc.DocumentElement;
                    // Scans the root's direct children for the first FILE_ENTRY whose name matches
                    // exactly, with case and separators compared as written; later duplicates are
                    // left alone.
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        if (child.Name == "FILE_ENTRY")
                        {
                            foreach (XmlNode grandChild in child.ChildNodes)
                            {
                                if (grandChild.Name != "name")
                                    continue;

                                if (grandChild.InnerText == writtenPath)
                                {
                                    Console.WriteLine("Overwriting the checksum value of {0} with {1}", writtenPath, checksumToWrite);
                                    // Writes the new hash into the sibling that follows the name
                                    // element, which relies on MD5 coming straight after name as
                                    // the writers in this file emit it.
                                    grandChild.NextSibling.InnerText = checksumToWrite;
                                    bFound = true;
                                    break;
                                }
                            }

                        }
                        // Breaks out of the outer loop once the inner loop has updated a match.
                        if (bFound)
                            break;
                    }

                    // With no match a new entry is appended at the end of the root element in the
                    // same name-then-MD5 order used by generation.
                    if (!bFound)
                    {
                        Console.WriteLine("Adding a checksum value of {0} with {1}", writtenPath, checksumToWrite);

                        XmlNode fileEntryNode = doc.CreateNode(XmlNodeType.Element, "FILE_ENTRY", null);
                        XmlNode fileNameNode = doc.CreateNode(XmlNodeType.Element, "name", null);
                        XmlNode checksumNode = doc.CreateNode(XmlNodeType.Element, "MD5", null);
                        fileNameNode.InnerText = writtenPath;
                        checksumNode.InnerText = checksumToWrite;
                        fileEntryNode.AppendChild(fileNameNode);
                        fileEntryNode.AppendChild(checksumNode);
                        
                        doc.DocumentElement.AppendChild(fileEntryNode);
                    }

                    // The whole document is rewritten in place, and the counter reports one
                    // processed file.
                    doc.Save(xmlPath);
                    fileCounter++;
                }
                else
                {
                    Console.WriteLine("Starting checksum generation...");

                    //create the xmlPath's parent directory if it's not existing
                    if (!System.IO.Directory.GetParent(xmlPath).Exists)
                    {
                        System.IO.Directory.CreateDirectory(System.IO.Directory.GetParent(xmlPath).ToString());
                    }

                    // Creating the writer replaces any existing file at xmlPath; if generation
                    // fails, the cleanup below deletes the partial file.
                    using (XmlWriter writer = XmlWriter.Create(xmlPath))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("FCIV");
                        // Whitespace is written after each element so that every FILE_ENTRY starts
                        // on its own line.
                        writer.WriteWhitespace("\n");

                        // startDir is passed as both the directory to scan and the base that
                        // stored names are made relative to.
                        retCode = ProcessDirectory(writer, ref startDir, ref startDir, ref xmlPath, ref bRecursive, ref fileCounter);
                        // The root element and document are closed even when ProcessDirectory
                        // returns an error, and the failure path below deletes the output anyway.
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                    }
                }

            }
            catch (System.Security.SecurityException ex)
            {
                // These handlers map exception types to return codes; more specific types come
                // before IOException and Exception so they are caught first.
                retCode = ReturnCodes.errSecurity;
                Console.WriteLine("Error: Cannot run this utility from a network share due your .NET security settings - copy it to your local hard drive instead.");
                Console.WriteLine("Details:\n{0}", ex.Message);
            }
            catch (System.IO.PathTooLongException ex)
            {
                retCode = ReturnCodes.errPathTooLong;
                Console.WriteLine("Error:\n{0}", ex.Message);
            }
            catch (System.IO.IOException ex)
            {
                retCode = ReturnCodes.errIOException;
                Console.WriteLine("Error:\n{0}", ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                retCode = ReturnCodes.errUnauthorizedAccess;
                Console.WriteLine("Error:\n{0}", ex.Message);
                // The hint about write permissions is printed only outside verification, since
                // verification does not write any file.
                if (!bVerification)
                    Console.WriteLine("Possible reason: The location exists, but we can't write there due to read-only or file/network permissions.");
            }
            catch (Exception ex)
            {
                retCode = ReturnCodes.errUnknown;
                Console.WriteLine("\nCaught an unexpected exception of type '{0}' with message:\n{1}\n", ex.GetType(), ex.Message);
                Console.WriteLine("Stack trace:\n{0}\n", ex.StackTrace);
            }


            // fileCounter counts the entries handled even when some of them mismatched, but this
            // summary is printed only on full success.
            if (retCode == ReturnCodes.errSuccess)
            {
                Console.WriteLine("Completed the total of {0} files.", fileCounter);
                if (bVerification)
                    Console.WriteLine("Successfully completed checksum verification.", xmlPath);
                else
                    Console.WriteLine("Successfully completed checksum generation.", xmlPath);
            }
            else
            {
                // A verification mismatch gets its own message in place of the numeric error code.
                if (retCode == ReturnCodes.errVerficationBadFile)
                {
                    Console.WriteLine("Verification process found files whose checksum values do not match the values in the input XML file.");
                }
                else
                {
                    if (bVerification)
                        Console.WriteLine("Failed to complete checksum verification with the error code {0}.", (int)retCode);
                    else if (filePath.Length > 0)
                        Console.WriteLine("Failed to generate a checksum on a single file with the error code {0}.", (int)retCode);
                    else
                    {
                        //delete the partially created output XML file if generation failed
                        try
                        {
                            // Only full generation removes its output on failure; in single-file
                            // mode the existing XML file may be untouched or already saved, and in
                            // verification mode it is an input, so neither is deleted.
                            if (File.Exists(xmlPath))
                                File.Delete(xmlPath);
                        }
                        catch { }

                        Console.WriteLine("Failed to complete checksum generation with the error code {0}.", (int)retCode);
                    }
                }
            }

            return (int)retCode;
        }


        /// <summary>
        /// Writes a FILE_ENTRY for each file in directory, then recurses into subfolders when
        /// bRecursive is set, and returns the first error it meets.
        /// </summary>
        private static ReturnCodes ProcessDirectory(XmlWriter writer, ref string directory, ref string baseDir, ref string xmlPath, ref bool bRecursive, ref int fileCounter)
        {
            //get base directory length
            int baseLen = baseDir.Length;
            // The base length is grown by one to skip the separator after baseDir. For "C:\data"
            // (length 7), "C:\data\x.txt" yields "x.txt". A base already ending in a separator is
            // left as is.
            if (baseDir[baseDir.Length - 1] != Path.DirectorySeparatorChar)
                baseLen++;


            //List all files
            foreach (string filePath in Directory.GetFiles(directory))
            {
                // Increments even for the output XML file skipped below, so that file is included
                // in the reported total.
                fileCounter++;
                if (fileCounter % 50 == 0)
                    Console.WriteLine("Processing file number {0}...", fileCounter);

                //Get file path
                string checksumPath = Path.Combine(directory, filePath);

                //remove our startDir path, build filename with \ separator
                string thisFilename = checksumPath.Substring(baseLen);

                try
                {
                    //Next file
                    if (checksumPath == xmlPath)
                        continue;

                    string checksum = CalculateChecksum(checksumPath);

                    writer.WriteStartElement("FILE_ENTRY");
                    writer.WriteElementString("name", thisFilename);
                    writer.WriteElementString("MD5", checksum);
                    writer.WriteEndElement();
                    writer.WriteWhitespace("\n");
                    // Flushing after each entry writes every finished entry to disk before the
                    // next file is hashed.
                    writer.Flush();
                        
                }
                catch (PathTooLongException)
                {
                    Console.WriteLine("Error - file path is too long : \"{0}\".", checksumPath);
                    return ReturnCodes.errPathTooLong;
                }
                catch (IOException)
                {
                    Console.WriteLine("Error - cannot open file: \"{0}\".", checksumPath);
                    return ReturnCodes.errCannotOpenFile;
                }

            }

            //List all subfolders
            if (bRecursive)
            {
                // Subfolders are visited after all files of the current folder, giving a
                // depth-first order.
                foreach (string subfolder in Directory.GetDirectories(directory))
                {
                    // Do an in-depth search
                    string thisDirectory = Path.Combine(directory, subfolder);
                    // The same writer, base directory and counter are threaded through every
                    // level, so names stay relative to the original start directory.
                    ReturnCodes retCode = ProcessDirectory(writer, ref thisDirectory, ref baseDir, ref xmlPath, ref bRecursive, ref fileCounter);
                    if (retCode != ReturnCodes.errSuccess)
                        return retCode;
                }
            }

            return ReturnCodes.errSuccess;
        } //ProcessDirectory()


        /// <summary>
        /// Opening the file first means a missing or locked file throws an IOException-derived
        /// exception, which callers turn into return codes; the hash itself comes from the shared
        /// Chilkat object reading the file by path.
        /// </summary>
        private static string CalculateChecksum(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                return chilkatMd5.HashFileENC(file);
            }
        } //CalculateChecksum()


        /// <summary>
        /// Returns false and prints usage when the arguments are incomplete or inconsistent; the
        /// out values are reset first so an early return leaves them defined.
        /// </summary>
        public static bool ParseCommandLine(ref string[] args, out string startDir, out string xmlPath, out string filePath, out bool bRecursive, out bool bVerification)
        {
            startDir = "";
            xmlPath = "";
            filePath = "";
            bRecursive = true;
            bVerification = false;

            bool bMissingArg = false;
            CommandlineFlags nextFlag = CommandlineFlags.unassigned;
            foreach (string a in args)
            {
                // Flag names match regardless of case, but the values after them keep their case.
                switch (a.ToLower())
                {
                    case "-startdir":
                        nextFlag = CommandlineFlags.startDir;
                        break;
                    case "-xmlpath":
                        nextFlag = CommandlineFlags.xmlPath;
                        break;
                    // -nr and -v take no value and can appear anywhere without affecting which
                    // value is pending.
                    case "-nr":
                        bRecursive = false;
                        break;
                    case "-v":
                        bVerification = true;
                        break;
                    case "-filepath":
                        nextFlag = CommandlineFlags.filePath;
                        break;
                    // Any argument that is not a flag is treated as the value of the last
                    // value-taking flag; when several such flags come in a row, only the last one
                    // receives the value.
                    default:
                        try
                        {
                            switch (nextFlag)
                            {
                                case CommandlineFlags.startDir:
                                    // GetFullPath resolves relative paths against the current
                                    // working directory and throws on malformed paths, which the
                                    // catch below reports as a bad argument.
                                    startDir = Path.GetFullPath(a);
                                    nextFlag = CommandlineFlags.unassigned;
                                    break;
                                case CommandlineFlags.xmlPath:
                                    xmlPath = Path.GetFullPath(a);
                                    nextFlag = CommandlineFlags.unassigned;
                                    break;
                                case CommandlineFlags.filePath:
                                    // filePath is kept as typed, unlike the other two values, so
                                    // Main can tell whether it is rooted and resolve relative
                                    // paths against startDir.
                                    filePath = a;
                                    nextFlag = CommandlineFlags.unassigned;
                                    break;
                                case CommandlineFlags.unassigned:
                                    // A value with no pending flag, such as a stray word, makes
                                    // the whole command line invalid.
                                    bMissingArg = true;
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Error while handling commandline value:\n\t {0}\nDid you add a backslash at the end of a directory? If you did, remove it.", a);
                            return false;
                        }
                    break;
                }

            } //foreach

            // startDir and xmlPath are both required in every mode, and -v together with -filePath
            // is rejected.
            if ((startDir.Length == 0) || (xmlPath.Length == 0) || bMissingArg ||
                ((bVerification == true) && (filePath.Length > 0)))
            {
                Console.WriteLine("Error - bad command line");
                Console.WriteLine("usage: syvavex.exe [-filePath <file path>] -startDir <start directory path> -xmlPath <XML file path> [-nr] [-v]");
                Console.WriteLine("-startDir : Path to the directory to start the checksum generation/validation. The path can be absolute or relative to the current working directory.");
                Console.WriteLine("-xmlPath: Path to the output xml file if -v is not used. Path to the input xml file if -v is used. The path can be absolute or relative to the current working directory.");
                Console.WriteLine("-nr (optional): Non recursive.");
                Console.WriteLine("-v (optional): Verify hashes. When this option is used, -xmlPath value will indicate the input XML file.");
                Console.WriteLine("-filePath (optional): Path to the file to generate a checksum on. The path must be absolute or relative to the -startDir value. This option is not valid with -v (verification) option. The file specified by -xmlPath needs to exist and the file checksum will be persisted in the specified xml file. -startDir must have a valid value, and the <name> element value in the xml file will be relative to the -startDir value. If the entry for the input file does not exist, then it will add a new entry for the input file, otherwise it will overwrite the existing element with the newly calculated value.");
                return false;
            }
            else
            {
                return true;
            }

        } //ParseCommandLine()
    }

} //namspace
