/*
 * Copies the .NET runtime files of the running Windows into a WinPE build tree given on the
 * command line, along with three helper files that sit next to this program. Main checks the
 * target, then calls the copy helpers in a fixed sequence. N_CopyDirectory and
 * N_CopyFilesInDirectory take paths relative to %SystemRoot% and the WinPE i386 folder, while
 * N_CopyFile takes an absolute source and a relative destination folder. Of the copy helpers, only
 * N_CopyDir skips a file that fails; any other exception stops the run and Main reports it. The
 * static fields are shared by every method, and Quit reads DisplayPrompts to decide whether to
 * wait for a key.
 */
using System;
using System.IO;

namespace CopyNETFiles_WinPE
{
    static class CopyNETFiles_WinPE
    {
        /// <summary>
        /// Starts true in Main and is cleared by /noprompts; when it is false, neither the notice
        /// before copying nor Quit waits for a key.
        /// </summary>
        static bool DisplayPrompts;
        /// <summary>
        /// The i386 folder inside the WinPE tree, built from the last argument that is not
        /// /noprompts; every destination path is joined under it.
        /// </summary>
        static string WinPEDirectory;
        /// <summary>
        /// Expanded once, when the class is first used; every relative source in the N_Copy helpers
        /// is joined under it, e.g. "C:\Windows" + "\" + @"Assembly\GAC_32".
        /// </summary>
        static string SystemRoot = Environment.ExpandEnvironmentVariables("%SystemRoot%");

        [STAThread()]
        public static void Main()
        {
            Console.Title = ".NET Framework 2.0 Plug-In - WinPE Edition - CopyNETFiles";
            DisplayPrompts = true;

            Console.WriteLine("***************************************************************");
            Console.WriteLine("*               .NET Framework 2.0 Plug-In                    *");
            Console.WriteLine("*            by Jane Doe (www.janedoe.example)                *");
            Console.WriteLine("*                   BETA 3 (10-28-2006)                       *");
            Console.WriteLine("*                     WinPE Edition                           *");
            Console.WriteLine("***************************************************************");
            Console.WriteLine();

            // With no arguments, DisplayPrompts is still true here, so Quit always waits for a key
            // after the usage text.
            if (My.MyProject.Application.CommandLineArgs.Count == 0)
            {
                Console.WriteLine("Usage:");
                Console.WriteLine(" CopyNETFiles [/noprompts] <Path to the directory of the created WinPE System>");
                Console.WriteLine();
                Console.WriteLine(" /noprompts: Display no prompts. This is useful for using CopyNETFiles in a batch file.");
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("It's the easiest to drag & drop the WinPE directory onto the CopyNETFiles.exe file.");

                Quit();
                return;
            }

            // Each non-switch argument overwrites WinPEDirectory, so the last one wins; for
            // example "C:\WinPE" becomes "C:\WinPE\i386".
            foreach (string CommandLinePart in My.MyProject.Application.CommandLineArgs)
            {
                string lowerCommandLineArg = CommandLinePart.ToLower();
                // The argument is lowered first, so "/NoPrompts" matches too.
                if (lowerCommandLineArg == "/noprompts")
                    DisplayPrompts = false;
                else
                    WinPEDirectory = CommandLinePart + @"\i386";
            }

            Console.WriteLine("Checking the path...");
            // A WinPE tree is recognised by its kernel file under i386\system32; if that file is
            // missing, the run ends before anything is written.
            if (!File.Exists(WinPEDirectory + @"\system32\ntoskrnl.exe"))
            {
                Console.WriteLine(@"Invalid Path to the Directory of the created WinPE System! (file ""ntoskrnl.exe"" not found)");
                Quit();
                return;
            }
            else if (Directory.Exists(WinPEDirectory + @"\Microsoft.NET\Framework\v2.0.50727"))
            {
                // An existing v2.0.50727 folder in the target is taken as a finished earlier run,
                // so nothing is copied again.
                Console.WriteLine("The .NET Framework 2.0 Files have already been copied!");
                Quit();
                return;
            }

            if (DisplayPrompts)
            {
                Console.WriteLine("To get the best results, you should run this Setup Program on a Computer, which has no .NET Developer Product like Visual Studio installed.");
                Console.WriteLine("Otherwise many files, which aren't needed for running typical .NET Applications, will be copied into the WinPE System.");
                Console.WriteLine("Also errors might occur, because some Visual Studio Files have very long Path Names and Windows only allows 260 Characters for a Path Name.");
                Console.WriteLine();
                Console.WriteLine("Press any key to begin copying the files.");
                Console.ReadKey(true);
            }

            // The steps run in order, and the first exception not handled inside a helper skips
            // all the remaining steps, while files already copied stay in place.
            try
            {
                string source;
                string destinationDir;

                source = @"Assembly\GAC_MSIL";
                destinationDir = @"Assembly\GAC_MSIL";
                N_CopyDirectory(ref source, ref destinationDir);

                source = @"Assembly\GAC_32";
                destinationDir = @"Assembly\GAC_32";
                N_CopyDirectory(ref source, ref destinationDir);

                source = @"Assembly\NativeImages_v2.0.50727_32";
                destinationDir = @"Assembly\NativeImages_v2.0.50727_32";
                N_CopyDirectory(ref source, ref destinationDir);

                // Only the files directly in Framework are copied here; v2.0.50727 is copied in
                // full by the next step, and the two older version folders get only the files
                // listed below.
                source = @"Microsoft.NET\Framework";
                destinationDir = @"Microsoft.NET\Framework";
                N_CopyFilesInDirectory(ref source, ref destinationDir);

                source = @"Microsoft.NET\Framework\v2.0.50727";
                destinationDir = @"Microsoft.NET\Framework\v2.0.50727";
                N_CopyDirectory(ref source, ref destinationDir);

                // File.Copy does not create folders, so each destination folder that no directory
                // copy makes is created first; CreateDirectory does nothing if the folder exists.
                Directory.CreateDirectory(WinPEDirectory + @"\Microsoft.NET\Framework\v1.0.3705");

                source = SystemRoot + @"\Microsoft.NET\Framework\v1.0.3705\installutil.exe.config";
                destinationDir = @"Microsoft.NET\Framework\v1.0.3705";
                N_CopyFile(ref source, ref destinationDir);

                source = SystemRoot + @"\Microsoft.NET\Framework\v1.0.3705\mscormmc.cfg";
                destinationDir = @"Microsoft.NET\Framework\v1.0.3705";
                N_CopyFile(ref source, ref destinationDir);

                source = SystemRoot + @"\Microsoft.NET\Framework\v1.0.3705\mscormmc.dll";
                destinationDir = @"Microsoft.NET\Framework\v1.0.3705";
                N_CopyFile(ref source, ref destinationDir);

                source = SystemRoot + @"\Microsoft.NET\Framework\v1.0.3705\regsvcs.exe.config";
                destinationDir = @"Microsoft.NET\Framework\v1.0.3705";
                N_CopyFile(ref source, ref destinationDir);

                Directory.CreateDirectory(WinPEDirectory + @"\Microsoft.NET\Framework\v1.1.4322");

                source = SystemRoot + @"\Microsoft.NET\Framework\v1.1.4322\gacutil.exe.config";
                destinationDir = @"Microsoft.NET\Framework\v1.1.4322";
                N_CopyFile(ref source, ref destinationDir);

                source = SystemRoot + @"\Microsoft.NET\Framework\v1.1.4322\regsvcs.exe.config";
                destinationDir = @"Microsoft.NET\Framework\v1.1.4322";
                N_CopyFile(ref source, ref destinationDir);

                Directory.CreateDirectory(WinPEDirectory + @"\system32\mui\0409");

                // The target is WinPEDirectory\system32\mscoree.dll, because the name is taken
                // from the source path after its last separator.
                source = SystemRoot + @"\system32\mscoree.dll";
                destinationDir = @"system32";
                N_CopyFile(ref source, ref destinationDir);

                source = SystemRoot + @"\system32\mscorier.dll";
                destinationDir = @"system32";
                N_CopyFile(ref source, ref destinationDir);

                source = SystemRoot + @"\system32\mscories.dll";
                destinationDir = @"system32";
                N_CopyFile(ref source, ref destinationDir);

                source = SystemRoot + @"\system32\mui\0409\mscorees.dll";
                destinationDir = @"system32\mui\0409";
                N_CopyFile(ref source, ref destinationDir);

                // These three files come from the folder holding this program, not from
                // %SystemRoot%, so they must ship beside the executable; if one is missing, the
                // copy throws and the general handler reports it.
                source = My.MyProject.Application.Info.DirectoryPath + @"\dotnetfx20.reg";
                destinationDir = @"system32";
                N_CopyFile(ref source, ref destinationDir);

                source = My.MyProject.Application.Info.DirectoryPath + @"\dotnetfx20-install.cmd";
                destinationDir = @"system32";
                N_CopyFile(ref source, ref destinationDir);

                source = My.MyProject.Application.Info.DirectoryPath + @"\dotnetfx20-msg.exe";
                destinationDir = @"system32";
                N_CopyFile(ref source, ref destinationDir);
            }
            catch (PathTooLongException)
            {
                // PathTooLongException is also an Exception, so it has to be caught before the
                // general handler; the advice printed here matches the path-length warning shown
                // before copying.
                Console.WriteLine();
                Console.WriteLine("An Error occured! The Path of a File is too long!");
                Console.WriteLine();
                Console.WriteLine("Possible Solutions:");
                Console.WriteLine("  1. If you are running this Program on a Computer, which has a .NET Developer");
                Console.WriteLine("     Product like Visual Studio installed, run it on a Computer with only a");
                Console.WriteLine("     clean .NET Framework 2.0 Installation.");
                Console.WriteLine();
                Console.WriteLine("  2. Reduce the Length of the Path to your PE Builder Directory.");
                Console.WriteLine("     For example: If the Path to the Directory of your WinPE System is ");
                Console.WriteLine(@"     ""C:\Program Files\Windows OPK\WinPE System"", it helps to move this ");
                Console.WriteLine(@"     Directory to ""C:\WinPE"".");

                Quit();
                return;
            }
            catch (Exception e)
            {
                // Any other failure, such as a missing source file or a denied write outside
                // N_CopyDir, is printed in full with its stack trace.
                Console.WriteLine();
                Console.WriteLine("Unknown exception occured!");
                Console.WriteLine("Information about this exception:");
                Console.WriteLine();
                Console.WriteLine(e.ToString());

                Quit();
                return;
            }

            Console.WriteLine();
            Console.WriteLine("Finished successfully!");

            Quit();
        }

        /// <summary>
        /// Recursively mirrors sourceDirectory into destinationDirectory, both given as absolute
        /// paths: files first, then each subfolder under the same name. A file that throws
        /// UnauthorizedAccessException is skipped and the walk goes on; any other exception leaves
        /// the method and ends the whole run in Main. The ref parameters are only read, so callers
        /// copy their paths into locals before passing them.
        /// </summary>
        private static void N_CopyDir(ref string sourceDirectory, ref string destinationDirectory)
        {
            // Also creates any missing parent folders, so a destination several levels deep needs
            // no earlier setup.
            Directory.CreateDirectory(destinationDirectory);

            foreach (string sourceFile in Directory.GetFiles(sourceDirectory))
            {
                // Overwrite is true, so files already in the WinPE tree are replaced.
                try
                {
                    // The target name is the part after the last backslash or slash. For example,
                    // "...\v2.0.50727\mscorlib.dll" becomes destination + "\mscorlib.dll".
                    File.Copy(sourceFile, destinationDirectory + @"\" + sourceFile.Substring(sourceFile.LastIndexOfAny(new char[] { '\\', '/' }) + 1), true);
                }
                catch (UnauthorizedAccessException)
                {
                    // Files whose paths contain ".config.cch." are skipped without a message;
                    // every other denied file is reported by its full source path.
                    if (sourceFile.Contains(".config.cch.") == false)
                        Console.WriteLine("Could not copy File: " + sourceFile);
                }
            }

            foreach (string sourceSubDirectory in Directory.GetDirectories(sourceDirectory))
            {
                // This is a substring test on the full path, so the named folder is skipped
                // wherever it appears in the tree, along with everything under it. A '/' in the
                // path, as Mono joins folder entries, counts as '\'.
                if (!sourceSubDirectory.Replace('/', '\\').Contains(@"\Microsoft.NET\Framework\v2.0.50727\Microsoft .NET Framework 2.0"))
                {
                    string subDirectory = sourceSubDirectory;
                    // Example: the source "...\GAC_32\System.Data" maps to destination +
                    // "\System.Data".
                    string destinationSubDirectory = destinationDirectory + @"\" + sourceSubDirectory.Substring(sourceSubDirectory.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                    N_CopyDir(ref subDirectory, ref destinationSubDirectory);
                }
            }
        }

        private static void N_DeleteDirectory(ref string inputDirectory)
        {
            foreach (string file in Directory.GetFiles(inputDirectory))
            {
                try
                {
                    File.Delete(file);
                }
                catch (UnauthorizedAccessException)
                {
                    File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                    File.Delete(file);
                }
            }

            foreach (string directory in Directory.GetDirectories(inputDirectory))
            {
                string subDirectory = directory;
                N_DeleteDirectory(ref subDirectory);
            }
        }

        /// <summary>
        /// Turns paths relative to SystemRoot and WinPEDirectory into absolute ones for N_CopyDir;
        /// for example, @"Assembly\GAC_MSIL" copies %SystemRoot%\Assembly\GAC_MSIL to
        /// WinPEDirectory\Assembly\GAC_MSIL.
        /// </summary>
        private static void N_CopyDirectory(ref string sourceDirectory, ref string destinationDirectory)
        {
            Console.WriteLine("Copying Directory \"" + SystemRoot + @"\" + sourceDirectory + "\"...");

            string newSourceDirectory = SystemRoot + @"\" + sourceDirectory;
            string newDestinationDirectory = WinPEDirectory + @"\" + destinationDirectory;
            N_CopyDir(ref newSourceDirectory, ref newDestinationDirectory);
        }

        /// <summary>
        /// Unlike the other helpers, sourceFile is absolute and only destinationDirectory is
        /// relative to WinPEDirectory; the folder must already exist, and an existing target file
        /// is overwritten. Any failure goes up to Main.
        /// </summary>
        private static void N_CopyFile(ref string sourceFile, ref string destinationDirectory)
        {
            Console.WriteLine("Copying File \"" + sourceFile + "\"...");

            File.Copy(sourceFile, WinPEDirectory + @"\" + destinationDirectory + @"\" + sourceFile.Substring(sourceFile.LastIndexOfAny(new char[] { '\\', '/' }) + 1), true);
        }

        /// <summary>
        /// Only waits for a key and does not end the process, so every caller returns right after
        /// it.
        /// </summary>
        private static void Quit()
        {
            if (DisplayPrompts)
            {
                Console.WriteLine();
                Console.WriteLine("Press any key to exit.");
                Console.ReadKey(true);
            }
        }

        /// <summary>
        /// Copies only the files directly inside %SystemRoot%\sourceDirectory, not its subfolders,
        /// through N_CopyFile, so each file is logged. The destination folder is created first
        /// because N_CopyFile does not create it.
        /// </summary>
        private static void N_CopyFilesInDirectory(ref string sourceDirectory, ref string destinationDirectory)
        {
            Directory.CreateDirectory(WinPEDirectory + @"\" + destinationDirectory);

            foreach (string sourceFile in Directory.GetFiles(SystemRoot + @"\" + sourceDirectory))
            {
                // A foreach variable cannot be passed by ref, so it is copied into a local first.
                string file = sourceFile;
                N_CopyFile(ref file, ref destinationDirectory);
            }
        }
    }
}
