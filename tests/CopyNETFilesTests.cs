/*
 * Runs the built CopyNETFiles.exe under mono against a fake Windows folder and a fake WinPE image,
 * both made in a temp folder, then checks its console text and the files it left in the image's
 * i386 folder. MakeHost builds the source tree that SystemRoot points at, and MakeImage builds the
 * target. Run feeds the keys, waits for the program to exit and returns everything it printed.
 * Each test builds its own folders under temp, and Dispose removes them afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CopyNETFiles_WinPE.Tests
{
    /// <summary>
    /// Runs the built CopyNETFiles.exe under mono, with MONO_IOMAP=all and SystemRoot pointing at a
    /// Windows-like folder made in a temp folder, and reads what it prints and what it copies.
    /// </summary>
    public class CopyNETFilesTests : IDisposable
    {
        // tests/bin/<Configuration>/net10.0/ -> src/bin/<Configuration>/net20/
        static readonly string ProgramFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin",
            Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!, "net20"));

        // A file in each place that the copy reads under %SystemRoot%, plus ones that it must leave out.
        static readonly string[] HostFiles =
        {
            "Assembly/GAC_MSIL/System/2.0.0.0__b77a5c561934e089/System.dll",
            "Assembly/GAC_32/mscorlib/2.0.0.0__b77a5c561934e089/mscorlib.dll",
            "Assembly/NativeImages_v2.0.50727_32/mscorlib/0123/mscorlib.ni.dll",
            "Microsoft.NET/Framework/netfxupdate.exe",
            "Microsoft.NET/Framework/v2.0.50727/mscorwks.dll",
            "Microsoft.NET/Framework/v2.0.50727/CONFIG/machine.config",
            "Microsoft.NET/Framework/v2.0.50727/Microsoft .NET Framework 2.0/skipped.txt",
            "Microsoft.NET/Framework/v1.0.3705/installutil.exe.config",
            "Microsoft.NET/Framework/v1.0.3705/mscormmc.cfg",
            "Microsoft.NET/Framework/v1.0.3705/mscormmc.dll",
            "Microsoft.NET/Framework/v1.0.3705/regsvcs.exe.config",
            "Microsoft.NET/Framework/v1.0.3705/not-listed.dll",
            "Microsoft.NET/Framework/v1.1.4322/gacutil.exe.config",
            "Microsoft.NET/Framework/v1.1.4322/regsvcs.exe.config",
            "system32/mscoree.dll",
            "system32/mscorier.dll",
            "system32/mscories.dll",
            "system32/mui/0409/mscorees.dll",
        };

        /// <summary>
        /// Each test gets its own class instance under xUnit, so every test gets a fresh, empty
        /// folder.
        /// </summary>
        readonly string temp = Directory.CreateTempSubdirectory("CopyNETFiles").FullName;

        /// <summary>
        /// Deletes recursively, so the host and image trees made by the test go with the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(temp, true);

        /// <summary>
        /// Builds temp/Windows from HostFiles for SystemRoot to point at.
        /// </summary>
        string MakeHost()
        {
            string host = Path.Combine(temp, "Windows");
            foreach (string file in HostFiles)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(host, file))!);
                // Each file's content is its own relative path, so a copy in the image shows which
                // source it came from.
                File.WriteAllText(Path.Combine(host, file), file);
            }
            return host;
        }

        // A built image: i386/system32/ntoskrnl.exe under the folder.
        static string MakeImage(string folder)
        {
            // The program refuses a folder without this file.
            Directory.CreateDirectory(Path.Combine(folder, "i386", "system32"));
            File.WriteAllText(Path.Combine(folder, "i386", "system32", "ntoskrnl.exe"), "");
            return folder;
        }

        /// <summary>
        /// Runs the program with the given arguments, and writes keys to stdin as the answers to
        /// its "Press any key" prompts.
        /// </summary>
        static string Run(string systemRoot, string keys, params string[] args)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(ProgramFolder, "CopyNETFiles.exe"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            // Makes mono map Windows-style paths, such as case differences and backslashes, onto
            // the real files.
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["SystemRoot"] = systemRoot;
            using var process = Process.Start(start)!;
            process.StandardInput.Write(keys);
            // Closing stdin means a prompt with no key left to read does not block forever.
            process.StandardInput.Close();
            // Stderr is read in the background while stdout is read here, so neither pipe can fill
            // and stall the child.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "CopyNETFiles.exe did not exit");
            // Stdout comes first, then stderr, so tests can search one string for messages from
            // either stream.
            return output + error.Result;
        }

        [Fact]
        public void NoArgumentShowsUsageAndCopiesNothing()
        {
            // With no arguments, the usage text is printed and the path is never checked.
            string output = Run(MakeHost(), "");

            Assert.Contains(".NET Framework 2.0 Plug-In", output);
            Assert.Contains(" CopyNETFiles [/noprompts] <Path to the directory of the created WinPE System>", output);
            Assert.Contains("Press any key to exit.", output);
            Assert.DoesNotContain("Checking the path...", output);
            Assert.DoesNotContain("Copying", output);
        }

        [Fact]
        public void FolderWithoutNtoskrnlIsRefused()
        {
            string image = Path.Combine(temp, "NotAnImage");
            Directory.CreateDirectory(Path.Combine(image, "i386", "system32"));

            string output = Run(MakeHost(), "", "/noprompts", image);

            Assert.Contains(@"Invalid Path to the Directory of the created WinPE System! (file ""ntoskrnl.exe"" not found)", output);
            // Nothing may be created next to system32, and system32 must stay empty.
            Assert.Equal(new[] { Path.Combine(image, "i386", "system32") }, Directory.GetFileSystemEntries(Path.Combine(image, "i386")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(image, "i386", "system32")));
        }

        [Fact]
        public void ImageThatHasTheFilesAlreadyIsLeftAlone()
        {
            string image = MakeImage(Path.Combine(temp, "WinPE"));
            // An existing v2.0.50727 folder in the image counts as a finished copy.
            Directory.CreateDirectory(Path.Combine(image, "i386", "Microsoft.NET", "Framework", "v2.0.50727"));

            string output = Run(MakeHost(), "", "/noprompts", image);

            Assert.Contains("The .NET Framework 2.0 Files have already been copied!", output);
            Assert.DoesNotContain("Copying", output);
            // The program stops before copying anything, so the Assembly tree never appears.
            Assert.False(Directory.Exists(Path.Combine(image, "i386", "Assembly")));
        }

        [Fact]
        public void BatchCopyPutsEveryFileInPlaceWithoutPrompts()
        {
            string image = MakeImage(Path.Combine(temp, "WinPE"));
            string i386 = Path.Combine(image, "i386");

            // The mixed-case switch checks that /noprompts is matched regardless of case.
            string output = Run(MakeHost(), "", "/NoPrompts", image);

            Assert.Contains("Finished successfully!", output);
            Assert.DoesNotContain("Press any key", output);
            foreach (string file in HostFiles)
            {
                // Every host file is copied except the two meant to be left out: the one in the
                // "Microsoft .NET Framework 2.0" subfolder and the unlisted v1.0 DLL.
                bool copied = !file.Contains("Microsoft .NET Framework 2.0") && !file.Contains("not-listed");
                Assert.True(copied == File.Exists(Path.Combine(i386, file)), file + (copied ? " was not copied" : " was copied"));
                if (copied)
                    Assert.Equal(file, File.ReadAllText(Path.Combine(i386, file)));
            }
            // The skipped subfolder must not be created, even as an empty folder.
            Assert.False(Directory.Exists(Path.Combine(i386, "Microsoft.NET", "Framework", "v2.0.50727", "Microsoft .NET Framework 2.0")));
            // The three helper files that ship beside the program must land byte-for-byte in the
            // image's system32.
            foreach (string file in new[] { "dotnetfx20.reg", "dotnetfx20-install.cmd", "dotnetfx20-msg.exe" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(ProgramFolder, file)), File.ReadAllBytes(Path.Combine(i386, "system32", file)));
        }

        [Fact]
        public void CopyWithPromptsWaitsForKeysAndFinishes()
        {
            string image = MakeImage(Path.Combine(temp, "WinPE"));

            // Two keys: "x" answers the begin prompt and "y" answers the exit prompt.
            string output = Run(MakeHost(), "xy", image);

            int hint = output.IndexOf("which has no .NET Developer Product like Visual Studio installed.");
            int begin = output.IndexOf("Press any key to begin copying the files.");
            int copying = output.IndexOf("Copying Directory");
            int finished = output.IndexOf("Finished successfully!");
            int exit = output.IndexOf("Press any key to exit.");
            // Checks that the messages come in this order; on failure, the whole output is shown.
            Assert.True(0 <= hint && hint < begin && begin < copying && copying < finished && finished < exit, output);
            Assert.True(File.Exists(Path.Combine(image, "i386", "system32", "dotnetfx20-msg.exe")));
        }

        [Fact]
        public void MissingSourceFileEndsTheCopyAndKeepsWhatWasCopied()
        {
            string host = MakeHost();
            // Removes one source file so that the copy fails partway through.
            File.Delete(Path.Combine(host, "system32", "mscories.dll"));
            string image = MakeImage(Path.Combine(temp, "WinPE"));

            string output = Run(host, "", "/noprompts", image);

            Assert.Contains("Unknown exception occured!", output);
            Assert.Contains("FileNotFoundException", output);
            Assert.DoesNotContain("Finished successfully!", output);
            // Files copied before the failure stay in the image.
            Assert.True(File.Exists(Path.Combine(image, "i386", "system32", "mscorier.dll")));
            // The helper files come after the failing copy, so none of them arrives.
            Assert.False(File.Exists(Path.Combine(image, "i386", "system32", "dotnetfx20.reg")));
        }

        [Fact]
        public void PathTooLongGivesTheAdvice()
        {
            // Mono refuses paths past 4096 characters: a long image path plus a deep tree under v2.0.50727.
            string part = new string('p', 200);
            string host = MakeHost();
            // Six 200-character parts under v2.0.50727 keep the source path readable but make its
            // copy too deep.
            string deep = Path.Combine(host, "Microsoft.NET", "Framework", "v2.0.50727", part, part, part, part, part, part);
            Directory.CreateDirectory(deep);
            File.WriteAllText(Path.Combine(deep, "deep.dll"), "");
            // Fourteen more parts in the image path bring the target past the limit: 20 parts of
            // 201 characters each are about 4020, plus temp, i386 and the framework folders.
            string image = MakeImage(Path.Combine(temp, part, part, part, part, part, part, part, part, part, part, part, part, part, part, "WinPE"));

            string output = Run(host, "", "/noprompts", image);

            Assert.Contains("An Error occured! The Path of a File is too long!", output);
            // The advice suggests a short image folder such as C:\WinPE.
            Assert.Contains(@"     Directory to ""C:\WinPE"".", output);
            // The long path must be caught by its own message, not by the general error handler.
            Assert.DoesNotContain("Unknown exception occured!", output);
        }

        [Fact]
        public void MessageProgramReportsTheRuntimeItRunsOn()
        {
            // Runs the message program alone, with no image or SystemRoot needed.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(ProgramFolder, "dotnetfx20-msg.exe") + "\"") { RedirectStandardOutput = true };
            using var process = Process.Start(start)!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Equal(0, process.ExitCode);
            // Under mono, Environment.Version reports mono's 4.0.30319 runtime, not 2.0, so the
            // test expects that prefix.
            Assert.Contains("The .NET Framework is ready to use (Runtime Version 4.0.30319", output);
        }
    }
}
